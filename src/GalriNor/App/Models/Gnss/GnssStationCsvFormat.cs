/*
 * Lists the coordinate layouts a GNSS station CSV file may use.
 */
namespace GalriNor.App.Models.Gnss;

public enum GnssStationCsvFormat
{
    Geographic,
    Projected,
    Utm
}
