namespace Core
{
    /// <summary>
    /// 操作と対象コントロールの組
    /// </summary>
    public sealed record ControlActionPair(
        LicenseFeature Action,
        string? ControlA = null,
        string? ControlB = null)
    {
    }
}
