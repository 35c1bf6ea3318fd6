/*
 * Keeps a rolling log of at most 100 console lines and tracks the latest line that looks like a
 * prompt. Record is the path for every new line: WriteLine, AppendLog, ShowPrompt, Reset and the
 * first Append all go through it. Append keeps adding to the last line while that line is open.
 * HistoryChanged fires after each change. The parse helpers are static and share no state.
 */
using GalriNor.App.CAD.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CadImport;

public sealed class CommandHistory
{
    private readonly List<string> history = [];

    private string currentPrompt = Localization.StringTable.Bbu();

    /// <summary>
    /// True only after an Append began a line; Record and StartNewLine clear it.
    /// </summary>
    private bool lineOpen;

    public event System.Action HistoryChanged;

    public System.Collections.Generic.IReadOnlyList<string> History => history;

    public string HistoryText => string.Join(System.Environment.NewLine, history);

    public string CurrentPrompt
    {
        get
        {
            return currentPrompt;
        }

        private set
        {
            currentPrompt = value;
        }
    }

    public void Record(string line)
    {
        // Closing the line here means a later Append starts a new line; Append sets it back to
        // true after calling Record.
        lineOpen = false;
        history.Add(line);
        UpdatePrompt(line);
        // Trimming after the add keeps at most 100 lines; the prompt has already been taken from
        // the new line.
        if (history.Count > 100)
        {
            history.RemoveAt(0);
        }

        HistoryChanged?.Invoke();
    }

    /// <summary>
    /// Adds text to the line that the last Append began, or begins a new line when StartNewLine or
    /// Record came last.
    /// </summary>
    public void Append(string text)
    {
        if (!lineOpen || history.Count == 0)
        {
            Record(text);
            lineOpen = true;
            return;
        }

        history[^1] += text;
        // The whole joined line is checked again, so appended text ending in ':' turns that line
        // into the prompt.
        UpdatePrompt(history[^1]);
        HistoryChanged?.Invoke();
    }

    /// <summary>Ends the line that Append is adding to; the next Append begins a new line.</summary>
    public void StartNewLine() => lineOpen = false;

    public void WriteLine(string line) => Record(line);

    public void AppendLog(string line) => Record(line);

    /// <summary>Writes the current prompt again as the last line.</summary>
    public void ShowPrompt() => Record(CurrentPrompt);

    /// <summary>
    /// lineOpen is left as it is, but the empty history makes the next Append record a new line
    /// anyway.
    /// </summary>
    public void Clear()
    {
        history.Clear();
        CurrentPrompt = Localization.StringTable.Bbu();
        HistoryChanged?.Invoke();
    }

    /// <summary>
    /// Unlike Clear, this keeps the history and adds the default text as a line; CurrentPrompt
    /// changes only if that text passes IsPrompt.
    /// </summary>
    public void Reset()
    {
        Record(Localization.StringTable.Bbu());
    }

    private void UpdatePrompt(string line)
    {
        if (IsPrompt(line))
        {
            CurrentPrompt = line;
        }
    }

    private static bool IsPrompt(string line)
    {
        // A line counts as a prompt if it ends with ':' or starts, ignoring case, with any of
        // three table strings.
        return line.EndsWith(':') || line.StartsWith(Localization.StringTable.dEY(), System.StringComparison.OrdinalIgnoreCase) || line.StartsWith(Localization.StringTable.dEy(), System.StringComparison.OrdinalIgnoreCase) || line.StartsWith(Localization.StringTable.dEZ(), System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryParsePoint(string text, out GalriNor.App.CAD.Entities.ScPoint point)
    {
        point = default(GalriNor.App.CAD.Entities.ScPoint);
        GalriNor.App.CAD.Entities.ScPoint parsed;
        string error;
        // No reference point is given to the parser, and its error text is discarded.
        if (!Core.CadPointParser.TryParseInput(text, default(System.Nullable<GalriNor.App.CAD.Entities.ScPoint>), out parsed, out error))
        {
            return false;
        }

        point = parsed;
        return true;
    }

    public static bool TryParsePositive(string text, out float value)
    {
        // Invariant culture means "2.5" parses the same way in every locale; zero, negative and
        // NaN values return false.
        return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0f;
    }
}
