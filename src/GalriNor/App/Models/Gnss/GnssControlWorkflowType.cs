/*
 * Lists the network layouts a GNSS control workflow can take.
 */
namespace GalriNor.App.Models.Gnss;

public enum GnssControlWorkflowType
{
    SingleKnownBase,
    TwoKnownControls,
    StarNetwork,
    LeapfrogControl,
    MixedControlNetwork
}
