#nullable enable

namespace Workflows;

/// <summary>
/// プロジェクトフォルダ一覧の項目職責を表す。
/// </summary>
public sealed record FileEntry(string FullPath, string Name, bool IsDirectory, long? SizeBytes, System.DateTimeOffset? LastModified)
{
    /// <summary>
    /// The name shown for the entry in folder pickers.
    /// </summary>
    public string DisplayName => Name;
}
