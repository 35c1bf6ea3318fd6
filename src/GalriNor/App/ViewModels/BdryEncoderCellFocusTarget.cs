/*
 * Identifies one cell by its BdryEncoderRow and column key.
 */
namespace GalriNor.App.ViewModels;

public sealed record BdryEncoderCellFocusTarget(BdryEncoderRow Row, string ColumnKey);
