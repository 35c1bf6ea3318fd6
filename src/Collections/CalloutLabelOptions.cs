namespace Collections
{
    /// <summary>
    /// None (0) is the default value, returned when the dialog closed without a choice.
    /// </summary>
    public enum DialogResultKind
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
    }

    public enum DialogLayout
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public enum DialogSizeMode
    {
        Fixed = 0,
        Auto = 1,
        Stretch = 2,
        Minimum = 3,
    }

    /// <summary>
    /// Label and Button both have the value 0, so a stored or switched-on value cannot tell them
    /// apart.
    /// </summary>
    public enum DialogItemKind
    {
        Label = 0,
        Button = 0,
        Textbox = 1,
        Checkbox = 2,
        Combo = 3,
        Radio = 4,
        Slider = 5,
        Spin = 6,
        List = 7,
        Tree = 8,
        Tab = 9,
        Group = 10,
        Image = 11,
        Progress = 12,
    }

    public enum DialogCommandKind
    {
        Open = 0,
        Close = 1,
        Save = 2,
        SaveAs = 3,
        Delete = 4,
        Copy = 5,
        Paste = 6,
        Cut = 7,
        Undo = 8,
        Redo = 9,
        Find = 10,
        Replace = 11,
        Print = 12,
        Export = 13,
        Help = 14,
    }

    /// <summary>
    /// Values run contiguously from 0 to 104. Names ending in 2 avoid clashes with earlier members,
    /// and Unknown stays last.
    /// </summary>
    public enum DialogFieldKind
    {
        Text = 0,
        Number = 1,
        Date = 2,
        Time = 3,
        Boolean = 4,
        Choice = 5,
        Path = 6,
        Color = 7,
        Font = 8,
        Range = 9,
        Email = 10,
        Phone = 11,
        Url = 12,
        Password = 13,
        Multiline = 14,
        Readonly = 15,
        Hidden = 16,
        Required = 17,
        Optional = 18,
        Default = 19,
        Custom = 20,
        Other = 21,
        Extra = 22,
        Reserved = 23,
        Legacy = 24,
        Deprecated = 25,
        Advanced = 26,
        Basic = 27,
        Primary = 28,
        Secondary = 29,
        Tertiary = 30,
        Quaternary = 31,
        Start = 32,
        Finish = 33,
        Left = 34,
        Right = 35,
        Top = 36,
        Bottom = 37,
        Center = 38,
        Middle = 39,
        Wide = 40,
        Narrow = 41,
        Small = 42,
        Large = 43,
        Light = 44,
        Dark = 45,
        Grid = 46,
        List2 = 47,
        Flow = 48,
        Stack = 49,
        Wrap = 50,
        Fill = 51,
        Fit = 52,
        Scroll = 53,
        Zoom = 54,
        Pan = 55,
        Rotate = 56,
        Skew = 57,
        Mirror = 58,
        Flip = 59,
        Snap = 60,
        Grid2 = 61,
        Ortho = 62,
        Polar = 63,
        Track = 64,
        Lock = 65,
        Unlock = 66,
        Pin = 67,
        Unpin = 68,
        Dock = 69,
        Float = 70,
        Hide = 71,
        Show = 72,
        Toggle = 73,
        Enable = 74,
        Disable = 75,
        Select = 76,
        Deselect = 77,
        Group2 = 78,
        Ungroup = 79,
        Align = 80,
        Distribute = 81,
        Sort = 82,
        Filter = 83,
        Search = 84,
        Index = 85,
        Merge = 86,
        Split = 87,
        Insert = 88,
        Append = 89,
        Prepend = 90,
        Remove = 91,
        Clear2 = 92,
        Reset2 = 93,
        Apply = 94,
        Revert = 95,
        Commit = 96,
        Rollback = 97,
        Validate = 98,
        Normalize = 99,
        Format = 100,
        Parse = 101,
        Encode = 102,
        Decode = 103,
        Unknown = 104,
    }
}
