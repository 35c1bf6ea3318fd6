/*
 * Immutable record of one adjoining-parcel row as three strings, compared by value.
 */
namespace GalriNor.App.ViewModels;

public sealed record OneProcessWorkflowAdjoiningParcelRow(
    string From,
    string To,
    string AdjoiningParcel);
