namespace GalriNor.App.ViewModels;

/// <summary>
/// Texts of the partition dialog. Each text holds its own name, since the text itself is not in the
/// source; the separator joins a layer name and a handle.
/// </summary>
internal static class CadDialogText
{
    /// <summary>
    /// Each value is produced by nameof, so renaming a constant also changes the text key it
    /// carries.
    /// </summary>
    public const string GeometryOperationPrefix = nameof(GeometryOperationPrefix);
    public const string Method = nameof(Method);
    public const string PartitionBoundarySelected = nameof(PartitionBoundarySelected);
    public const string PartitionCalculatorClosed = nameof(PartitionCalculatorClosed);
    public const string PartitionCalculatorNoCompatibleArea = nameof(PartitionCalculatorNoCompatibleArea);
    public const string PartitionCalculatorNoCompatibleAreaToNumber = nameof(PartitionCalculatorNoCompatibleAreaToNumber);
    public const string PartitionCalculatorNoCompatibleValue = nameof(PartitionCalculatorNoCompatibleValue);
    public const string PartitionCalculatorUnavailable = nameof(PartitionCalculatorUnavailable);
    public const string PartitionCalculatorValueTransferred = nameof(PartitionCalculatorValueTransferred);
    public const string PartitionInvalidArea = nameof(PartitionInvalidArea);
    public const string PartitionInvalidAreaPerPortion = nameof(PartitionInvalidAreaPerPortion);
    public const string PartitionInvalidMainArea = nameof(PartitionInvalidMainArea);
    public const string PartitionInvalidNumberOfPortions = nameof(PartitionInvalidNumberOfPortions);
    public const string PartitionMethodMain = nameof(PartitionMethodMain);
    public const string PartitionPickBoundary = nameof(PartitionPickBoundary);
    public const string PartitionSelectAdjustmentCriterion = nameof(PartitionSelectAdjustmentCriterion);
    public const string PartitionSelectBoundaryInCanvas = nameof(PartitionSelectBoundaryInCanvas);
    /// <summary>
    /// Unlike the other members, this is literal text and is joined into the output as it stands.
    /// </summary>
    public const string Separator = " ";
}
