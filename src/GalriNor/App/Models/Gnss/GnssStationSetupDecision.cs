/*
 * Lists the choices after GNSS station setup. Continue is the default value.
 */
namespace GalriNor.App.Models.Gnss;

public enum GnssStationSetupDecision
{
    Continue,
    ReviewStations,
    Cancel
}
