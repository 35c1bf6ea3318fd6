/*
 * Bundles three integer counts and a color index into one immutable result record.
 */
namespace GalriNor.App.Services.Survey;

public sealed record EditPointLabelsResult(
    int ResizedPointBlocks,
    int DeletedLabels,
    int CreatedLabels,
    int ColorIndex);
