/*
 * Edits an Avalonia TextBox from named key commands rather than from real keyboard input.
 * ApplyKeyCommand checks that the box is editable and then dispatches to DeleteBackward,
 * DeleteForward or InsertText. Each of those reads the current selection, clamps it to the text
 * bounds and writes back both Text and CaretIndex.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Localization;

namespace Alignment;

public static class TextBoxHelper
{
  public static bool IsEditableExcept(
    TextBox textBox,
    params TextBox[] excludedTextBoxes)
  {
    return textBox != null
      && !textBox.IsReadOnly
      && textBox.IsEnabled
      && !excludedTextBoxes.Contains(textBox);
  }

  /// <summary>
  /// The key is a keypad key's name (Enter, Backspace and Escape by their string-table entries), a
  /// Key enum name, or literal text for any other name. It returns false only when the
  /// box cannot be edited; every handled key reports true.
  /// </summary>
  public static bool ApplyKeyCommand(TextBox textBox, string key)
  {
    if (textBox == null || textBox.IsReadOnly || !textBox.IsEnabled)
    {
      return false;
    }

    switch (key)
    {
      case var _ when key == StringTable.aRO():
        // Without AcceptsReturn the key is still consumed and reported as handled, but the text
        // does not change.
        if (textBox.AcceptsReturn)
        {
          InsertText(textBox, Environment.NewLine);
        }
        return true;
      case nameof(Key.Tab):
        // Only focuses the box; no tab character is inserted.
        textBox.Focus();
        return true;
      case var _ when key == StringTable.aRn():
        DeleteBackward(textBox);
        return true;
      case var _ when key == StringTable.aRo():
        textBox.Text = string.Empty;
        textBox.CaretIndex = 0;
        return true;
      case nameof(Key.Delete):
        DeleteForward(textBox);
        return true;
      case nameof(Key.Decimal):
        InsertText(textBox, ".");
        return true;
      // Any name not matched above is inserted verbatim, including Key names that are not listed;
      // for example "7" inserts 7 at the caret.
      default:
        InsertText(textBox, key);
        return true;
    }
  }

  /// <summary>
  /// The caller must pass a non-null box. A non-empty selection is removed as a whole; otherwise
  /// the character before the caret goes, so "abc" with caret 2 becomes "ac" with caret 1. A caret
  /// at 0 leaves the text unchanged.
  /// </summary>
  public static void DeleteBackward(TextBox textBox)
  {
    var text = textBox.Text ?? string.Empty;
    var start = Math.Clamp(Math.Min(textBox.SelectionStart, textBox.SelectionEnd), 0, text.Length);
    var end = Math.Clamp(Math.Max(textBox.SelectionStart, textBox.SelectionEnd), 0, text.Length);

    if (start != end)
    {
      textBox.Text = text.Remove(start, end - start);
      textBox.CaretIndex = start;
      return;
    }

    var caretIndex = Math.Clamp(textBox.CaretIndex, 0, text.Length);
    if (caretIndex <= 0)
    {
      return;
    }

    textBox.Text = text.Remove(caretIndex - 1, 1);
    textBox.CaretIndex = caretIndex - 1;
  }

  public static void DeleteForward(TextBox textBox)
  {
    var text = textBox.Text ?? string.Empty;
    var start = Math.Clamp(Math.Min(textBox.SelectionStart, textBox.SelectionEnd), 0, text.Length);
    var end = Math.Clamp(Math.Max(textBox.SelectionStart, textBox.SelectionEnd), 0, text.Length);

    if (start != end)
    {
      textBox.Text = text.Remove(start, end - start);
      textBox.CaretIndex = start;
      return;
    }

    var caretIndex = Math.Clamp(textBox.CaretIndex, 0, text.Length);
    // A caret at the end has nothing after it to delete. Otherwise the caret stays in place, so
    // "abc" with caret 1 becomes "ac" with caret 1.
    if (caretIndex >= text.Length)
    {
      return;
    }

    textBox.Text = text.Remove(caretIndex, 1);
    textBox.CaretIndex = caretIndex;
  }

  public static void InsertText(TextBox textBox, string value)
  {
    var text = textBox.Text ?? string.Empty;
    var start = Math.Clamp(Math.Min(textBox.SelectionStart, textBox.SelectionEnd), 0, text.Length);
    var end = Math.Clamp(Math.Max(textBox.SelectionStart, textBox.SelectionEnd), 0, text.Length);

    // Replaces the selection, or inserts at the caret when the selection is empty. For example,
    // "abcd" with selection 1 to 3 and value "X" gives "aXd" with caret 2.
    textBox.Text = text[..start] + value + text[end..];
    textBox.CaretIndex = start + value.Length;
  }
}
