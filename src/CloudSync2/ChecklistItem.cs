namespace CloudSync2;

/// <summary>
/// One checklist entry: a named folder and whether it exists.
/// </summary>
public sealed record ChecklistItem(
    string Name,
    bool Exists,
    // false이면 선택 항목
    bool IsRequired);
