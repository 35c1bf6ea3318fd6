/*
 * Immutable record that pairs a LabelParcelNoDialogAction with a read-only map of string keys to
 * string values.
 */
using System.Collections.Generic;

namespace GalriNor.App.Models;

public sealed record LabelParcelNoDialogResult(
    LabelParcelNoDialogAction Action,
    IReadOnlyDictionary<string, string> Values);
