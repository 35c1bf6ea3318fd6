/*
 * Turns text entities into point entities after the user clicks a single text. The clicked text's
 * layer becomes the source. Every text on that layer that passes the single-line and multiline
 * filter goes to the conversion service with the command's options. The output layer is
 * registered, any points are added in one undoable step, and skipped texts and totals are logged
 * before the command marks itself complete.
 */
using CadImport;
using Collections;
using Geometry;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Commands;

public sealed class TextToPointsCommand : TinCommandBase, IObjectPickCommand
{
    private readonly TextToPointsOptions Options;
    private readonly TextToPointsConversionService TextToPointsConversionService = new();

    /// <summary>
    /// Defaults include both single-line and multiline text; the options that the command does not
    /// set start as in the text-to-points dialog.
    /// </summary>
    public TextToPointsCommand(CadDrawing engine, CommandHistory commandLine)
        : this(
            engine,
            commandLine,
            new TextToPointsOptions(
                SelectSourceLayerFromText: true,
                IncludeSingleLineText: true,
                IncludeMultilineText: true,
                NumericTextOnly: true,
                TrimTextBeforeParsing: true,
                OutputLayerName: "測IС",
                OutputColorName: "黄色",
                PointStyleName: global::Localization.StringTable.bMo(),
                PointSize: 2.0d,
                CreateElevationLabels: false,
                LabelLayerName: global::Localization.StringTable.bMK()))
    {
    }

    public TextToPointsCommand(
        CadDrawing engine,
        CommandHistory commandLine,
        TextToPointsOptions options)
        : base(engine, commandLine, "文字を点に変換", CadToolKind.Show)
    {
        Options = options;
    }

    public override CadToolMode InputMode => CadToolMode.Select;
    /// <summary>
    /// This stays true after a click that finds no usable text, so the user can click again; it
    /// turns false only once a conversion has run.
    /// </summary>
    public bool IsPickingObject => !IsComplete;

    public override void Start()
    {
        CommandLine.Record("文字を点に変換を開始しました。");
        CommandLine.Record("変換対象の文字エンティティを1つクリックしてください。");
    }

    public override void HandlePointInput(ScPoint screenPoint)
    {
        // The first hit that is a text of an allowed kind wins, so a disallowed text under the
        // cursor does not block an overlapping allowed one.
        var text = Engine.HitTestEntities(screenPoint, Engine.PickToleranceScreenPixels)
            .OfType<ScText>()
            .FirstOrDefault(IsSelectableText);

        if (text is null)
        {
            // This second hit test only chooses the message, telling empty space apart from a
            // non-text entity; the command stays incomplete.
            var entity = Engine.HitTestEntityWithTolerance(screenPoint, Engine.PickToleranceScreenPixels);
            CommandLine.Record(entity is null
                ? "文字列エンティティを選択してください。"
                : "選択したエンティティは文字列ではありません。");
            CommandLine.Record("変換対象の文字エンティティを1つクリックしてください。");
            return;
        }

        var sourceLayerName = text.LayerName;
        CommandLine.Record("変換対象の基準レイヤ: " + sourceLayerName);

        // Layer names are compared ignoring case, and the clicked text itself passes the same
        // filter, so it is always part of the list.
        var sourceTexts = Engine.Entities
            .OfType<ScText>()
            .Where(candidate => candidate.LayerName.Equals(sourceLayerName, StringComparison.OrdinalIgnoreCase) &&
                                IsSelectableText(candidate))
            .ToList();

        // The output layer is added on every successful pick, before conversion and even when no
        // point ends up being created.
        Engine.Layers.Add(new Models.CadLayer(Options.OutputLayerName, Options.OutputColorName, global::Localization.StringTable.Text8883(), -1f));

        var conversion = TextToPointsConversionService.ConvertTexts(sourceTexts, Options);
        foreach (var skipped in conversion.SkippedTexts)
        {
            CommandLine.Record("点生成をスキップ: " + BuildPreview(skipped.Content) + ")");
        }

        // When nothing converts, no entities are added and no undo step is recorded.
        if (conversion.PointEntities.Count > 0)
        {
            Engine.AddEntitiesWithUndo(conversion.PointEntities, "文字を点に変換");
        }

        CommandLine.Record(
            "処理結果: 文字=" + conversion.SelectedTextCount +
            "、点生成=" + conversion.ConvertedCount +
            "、点生成をスキップ=" + conversion.SkippedInvalidCount +
            "（文字と JLID では新しい geometry を点として作りません）");
        CommandLine.Record(conversion.ConvertedCount + " 件を点に変換しました（出力先: " + Options.OutputLayerName + ")");
        // Completion is set whatever the counts were, zero included, which also ends object
        // picking.
        IsComplete = true;
    }

    /// <summary>
    /// Only multiline and single-line text are gated by the options; any other text kind is always
    /// accepted.
    /// </summary>
    private bool IsSelectableText(ScText text)
    {
        return text switch
        {
            ScMText => Options.IncludeMultilineText,
            ScDText => Options.IncludeSingleLineText,
            _ => true
        };
    }

    private static string BuildPreview(string content)
    {
        var normalized = string.IsNullOrWhiteSpace(content) ? "(空白)" : content.Trim();
        // Texts up to 48 characters are shown whole; a 60-character text becomes its first 45
        // characters plus "...", which is 48 in total. Null or blank content shows the placeholder
        // instead.
        return normalized.Length <= 48 ? normalized : normalized[..45] + "...";
    }
}
