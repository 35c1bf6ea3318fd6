/*
 * Turns one clicked text entity into a lot or section value and hands it to callbacks. A click on
 * anything but text is reported and the prompt is repeated, so the command stays active. With
 * stripPrefix, a localized pattern is removed without regard to case; otherwise the text is
 * title-cased. A non-empty result goes to onTextPicked and then to pickCompleted, while an empty
 * result or a cancel passes null to pickCompleted only.
 */
using System.Text.RegularExpressions;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Command to pick a text entity representing a lot number or section number.
/// </summary>
public sealed class LotInfoTextPickCommand(CadDrawing state,
                                           CommandHistory commandHost,
                                           bool stripPrefix,
                                           Action<string> onTextPicked,
                                           Action<string?>? pickCompleted = null) : ICadCommand, IObjectPickCommand
{
    public string Name => StringTable.CMD_LOT_INFO();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    public CadToolMode InputMode => CadToolMode.Draw;
    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        commandHost.Record(StringTable.CommandPromptSelectTextForLotInfo());
        commandHost.Record(stripPrefix ? StringTable.CommandPromptSelectTextForSectionNumber() : StringTable.CommandPromptSelectTextForLotNumber());
    }

    public bool HandleTextInput(string normalized) => false;

    public void HandlePointInput(ScPoint point)
    {
        // A miss also gives null and is handled like a pick on something that is not text.
        var text = state.HitTestEntity(point) as ScText;
        if (text is null)
        {
            commandHost.Record(StringTable.MSG_NO_TEXT_FOUND());
            commandHost.Record(stripPrefix ? StringTable.CommandPromptSelectTextForSectionNumber() : StringTable.CommandPromptSelectTextForLotNumber());
            return;
        }

        var result = stripPrefix
            ? Regex.Replace(text.TextString, StringTable.RegexNumberPrefixPattern(), string.Empty, RegexOptions.IgnoreCase).Trim()
            : System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.TextString.ToLower(System.Globalization.CultureInfo.CurrentCulture)).Trim();

        if (!string.IsNullOrWhiteSpace(result))
        {
            onTextPicked(result);
            pickCompleted?.Invoke(result);
        }
        else
        {
            pickCompleted?.Invoke(null);
        }

        // The command completes even when the result was empty, so an empty text is not retried.
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint world) { }
    public void Draw(SKCanvas canvas, ViewTransform mapper, bool dark) { }
    /// <summary>
    /// Lets the caller learn that no value was chosen.
    /// </summary>
    public void Cancel()
    {
        pickCompleted?.Invoke(null);
        IsComplete = true;
    }
}
