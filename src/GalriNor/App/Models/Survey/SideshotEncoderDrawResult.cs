/*
 * Reports one drawing pass as a success flag, a message, and counts of lines, circles, texts and
 * skipped rows.
 */
using Avalonia;
using Avalonia.Media;
using SkiaSharp;

namespace GalriNor.App.Models.Survey;

public sealed record SideshotEncoderDrawResult(
    bool Success,
    string Message,
    int LineCount,
    int CircleCount,
    int TextCount,
    int SkippedRowCount);
