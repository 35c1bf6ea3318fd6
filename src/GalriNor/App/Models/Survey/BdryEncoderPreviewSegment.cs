/*
 * Immutable segment between two BdryEncoderPoint values, with IsTieLine marking whether it is a
 * tie line.
 */
namespace GalriNor.App.Models.Survey;

public sealed record BdryEncoderPreviewSegment(BdryEncoderPoint From, BdryEncoderPoint To, bool IsTieLine);
