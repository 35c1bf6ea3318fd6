using System;

namespace GalriNor.App.Models;

/// <summary>
/// Result returned by Adjoining Parcel Information dialog.
/// Contains the button action and final state snapshot.
/// </summary>
public sealed record AdjoiningParcelInfoDialogResult(
    AdjoiningParcelInfoDialogAction Action,
    AdjoiningParcelInfoDialogSnapshot Snapshot);
