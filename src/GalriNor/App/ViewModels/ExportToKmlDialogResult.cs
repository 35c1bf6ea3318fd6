/*
 * Carries the chosen KML dialog action and, optionally, its export options.
 */
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed record ExportToKmlDialogResult(ExportToKmlDialogAction Action, KmlExportOptions? Request = null);
