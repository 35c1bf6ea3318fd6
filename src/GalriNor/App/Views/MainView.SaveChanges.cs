/*
 * Asks whether pending changes should be saved, discarded or left for later. It builds a
 * three-option choice layout and shows it in an in-view control dialog. Each option reports its
 * choice through a shared callback delegate, and the dialog helper attaches to that delegate with
 * the add and remove lambdas. The method always returns a SaveChangesChoice value, even when the
 * helper returns no result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.UI;
using GalriNor.App.ViewModels;
using System.Text.Json;
using Avalonia.Input;
using ACadSharp.Entities;
using Collections;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {
        private async Task<SaveChangesChoice> ShowCustomSaveChangesDialogAsync(
            string heading,
            string title,
            string message,
            string saveText,
            string discardText)
        {
            // This delegate is wired in two places. The layout invokes it when an option is
            // picked, and the dialog helper adds and removes its own handler through the lambdas
            // below. It is read at call time, so the late subscription still works.
            Action<SaveChangesChoice?>? callback = null;

            // The options appear in this order. Only the Save entry is marked as the default. The
            // caller supplies the labels for Save and Discard, while the third option always uses
            // the shared NotNow text and maps to Cancel.
            Control content = BuildChoiceLayout<SaveChangesChoice>(
                title,
                message,
                new ArrayReadOnlyList<(string Content, bool IsDefault, SaveChangesChoice Choice)>(
                    new (string Content, bool IsDefault, SaveChangesChoice Choice)[]
                    {
                        (saveText, true, SaveChangesChoice.Save),
                        (discardText, false, SaveChangesChoice.Discard),
                        (SaveChangesStrings.NotNow, false, SaveChangesChoice.Cancel)
                    }),
                choice => callback?.Invoke(choice));

            SaveChangesChoice? result = await ShowControlDialog<SaveChangesChoice?>(
                heading,
                content,
                handler => callback += handler,
                handler => callback -= handler,
                SaveChangesDialogSize,
                true,
                true,
                false,
                false);

            // When the helper returns null, the result is treated the same as picking Not Now.
            return result ?? SaveChangesChoice.Cancel;
        }
    }
}
