using Localization;

namespace GalriNor.App.Models.Scalc;

/// <summary>
/// Default values of a new project's entities, layers and blocks. Each is the value the project
/// reader falls back to for an empty field, so a default written out reads back the same.
/// </summary>
public static class ScalcDefaultsInvariants
{
    public static class LayerName
    {
        public static string Modelo => StringTable.n();
    }

    public static class LayerColor
    {
        public static string ByLayer => StringTable.bHx();

        public static string DefaultLineweightValue => StringTable.BHB();
    }

    public static class Linetype
    {
        public static string ByLayer => StringTable.bHv();
    }

    public static class TextStyle
    {
        public static string Standard => StringTable.WS();
    }

    public static class FontName
    {
        public static string ArialUni => StringTable.aOp();
    }

    public static class FontStyle
    {
        public static string Regular => StringTable.biJ();
    }

    public static class TextJustification
    {
        public static string Left => StringTable.bJZ();

        public static string Baseline => StringTable.cHi();
    }

    public static class ScenePreferences
    {
        public static string Unit => StringTable.bPT();
    }

    /// <summary>Keys of the default named-object dictionary.</summary>
    public static class SeltaNoDictionaryKey
    {
        public const string Version = nameof(Version);
        public const string Application = nameof(Application);
        public const string HeadlessRole = nameof(HeadlessRole);
        public const string ObjectDictionaries = nameof(ObjectDictionaries);
        public const string Layouts = nameof(Layouts);
        public const string CreatedAt = nameof(CreatedAt);
    }
}
