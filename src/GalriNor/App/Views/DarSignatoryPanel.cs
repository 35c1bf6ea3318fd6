/*
 * Lets a user edit two signatories, a primary and a secondary, held in one DarSignatoryRecord. The
 * constructor clones the record and makes the clone the DataContext, so the labelled fields edit
 * the copy. The two sections sit side by side in a two-column grid. The result goes out through
 * RequestClose: Cancel sends null and OK sends the edited clone. The private Build helpers are
 * thin wrappers that pass their arguments to the shared panel factories.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public sealed class DarSignatoryPanel : UserControl
{
    private readonly DarSignatoryRecord _model;
    private Action<DarSignatoryRecord?>? _requestClose;

    public DarSignatoryPanel(DarSignatoryRecord model)
    {
        // Bindings write into this copy rather than the record the caller passed in, so Cancel can
        // drop every edit by simply not handing the copy back.
        _model = model.Clone();
        // Child bindings that name no source of their own resolve against this object, which is
        // the clone and not the caller's record.
        DataContext = _model;

        var title = "Private Signatory Registration";
        // The button lambdas read _requestClose at click time, so handlers attached after
        // construction still run; with no handler attached, the null-conditional call makes a
        // click do nothing.
        var root = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Private signatory", Classes = { "label" } },
                BuildFieldGrid(),
                BuildButtons(
                    BuildCommandButton("Cancel", () => _requestClose?.Invoke(null)),
                    BuildCommandButton("OK", () => _requestClose?.Invoke(_model), true))
            }
        };

        Content = BuildGroupBox(title, root);
    }

    /// <summary>
    /// The event wraps a private delegate field so that the constructor's lambdas can raise it
    /// directly; a null argument means cancelled, and a non-null one is the edited copy.
    /// </summary>
    public event Action<DarSignatoryRecord?>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    /// <summary>
    /// Columns are Auto then star, so the primary section sizes to its content and the secondary
    /// section takes the remaining width.
    /// </summary>
    private static Grid BuildFieldGrid()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // No column is set here, so the primary section stays in column 0.
        grid.Children.Add(BuildSection("Primary Signatory", BuildFieldStrip(
            ("Name", nameof(DarSignatoryRecord.NameGalbedor)),
            ("Position", nameof(DarSignatoryRecord.PosGalbedor)),
            ("Issued At", nameof(DarSignatoryRecord.IssuedAtGalbedor)),
            ("Res. Cert. Date", nameof(DarSignatoryRecord.DateResGalbedor)),
            ("Res. Cert. No.", nameof(DarSignatoryRecord.ResCertGalbedor)),
            ("Employee ID", nameof(DarSignatoryRecord.EmpIDGalbedor)),
            ("Office", nameof(DarSignatoryRecord.AdOfcGalbedor)),
            ("ID Date", nameof(DarSignatoryRecord.DateIDGalbedor)))));

        // The secondary group mirrors the primary labels but binds to the Director properties,
        // placed in the second column.
        var right = BuildSection("Secondary Signatory", BuildFieldStrip(
            ("Name", nameof(DarSignatoryRecord.NameDirector)),
            ("Position", nameof(DarSignatoryRecord.PosDirector)),
            ("Issued At", nameof(DarSignatoryRecord.IssuedAtDirector)),
            ("Res. Cert. Date", nameof(DarSignatoryRecord.DateResDirector)),
            ("Res. Cert. No.", nameof(DarSignatoryRecord.ResCertDirector)),
            ("Employee ID", nameof(DarSignatoryRecord.EmpIDDirector)),
            ("Office", nameof(DarSignatoryRecord.AdOfcDirector)),
            ("ID Date", nameof(DarSignatoryRecord.DateIDDirector))));
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        return grid;
    }

    /// <summary>
    /// Each tuple pairs a visible label with a DarSignatoryRecord property name taken from nameof,
    /// so a renamed property breaks the build instead of silently breaking the binding.
    /// </summary>
    private static StackPanel BuildFieldStrip(params (string Label, string Path)[] fields)
    {
        return SeltaNoAndroidPanelHelpers.CreateFieldList(fields);
    }

    /// <summary>
    /// The accent style is requested only by the OK button in the constructor.
    /// </summary>
    private static Button BuildCommandButton(string label, Action action, bool isAccent = false)
    {
        return SeltaNoAndroidPanelHelpers.CreateActionButton(label, action, isAccent);
    }

    private static StackPanel BuildButtons(params Button[] buttons)
    {
        return AndroidPanelFactory.CreateButtonRow(buttons);
    }

    private static Border BuildGroupBox(string title, Control content)
    {
        return SeltaNoAndroidPanelHelpers.CreateCard(title, content);
    }

    private static Border BuildSection(string title, Control content)
    {
        return AndroidPanelFactory.CreateSection(title, content);
    }
}
