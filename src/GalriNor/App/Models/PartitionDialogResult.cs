/*
 * Immutable record pairing the chosen dialog action with partition options, which may be null.
 */
using System;

namespace GalriNor.App.Models;

public sealed record PartitionDialogResult(
    PartitionDialogAction Action,
    ParcelPartitionOptions? Options);
