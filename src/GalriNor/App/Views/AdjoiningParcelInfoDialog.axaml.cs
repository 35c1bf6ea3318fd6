using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public class AdjoiningParcelInfoDialog : Window
{
    private bool isClosed;

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas ParcelCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox CheckBoxOne;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox CheckBoxTwo;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox CheckBoxThree;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox CheckBoxFour;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox CheckBoxFive;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox CheckBoxSix;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas SecondCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBlock TextBlockOne;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBox TextBoxOne;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBlock TextBlockTwo;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBox TextBoxTwo;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas ThirdCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBlock TextBlockThree;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBox TextBoxThree;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBlock TextBlockFour;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBox TextBoxFour;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas FourthCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Button ButtonOne;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Button ButtonTwo;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Button ButtonThree;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Button ButtonFour;

    public AdjoiningParcelInfoDialog()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public AdjoiningParcelInfoDialog(AdjoiningParcelInfoDialogViewModel i)
        : this()
    {
        base.DataContext = i;
        i.RequestClose += OnRequestClose;
        i.RequestPolygonSelection += OnRequestPolygonSelectionAsync;
        i.RequestSegmentLabeler += OnRequestSegmentLabelerAsync;
        base.Closed += delegate
        {
            isClosed = true;
            i.RequestClose -= OnRequestClose;
            i.RequestPolygonSelection -= OnRequestPolygonSelectionAsync;
            i.RequestSegmentLabeler -= OnRequestSegmentLabelerAsync;
        };
    }

    private void OnRequestClose(AdjoiningParcelInfoDialogResult i)
    {
        Close(i);
    }

    private async Task OnRequestPolygonSelectionAsync()
    {
        AdjoiningParcelInfoSelectionResult selectionResult = AdjoiningParcelInfoSelectionResult.Cancel();
        if (base.IsVisible)
        {
            Hide();
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate
        {
            base.Owner?.Activate();
        }, Avalonia.Threading.DispatcherPriority.Background);
        Exception ex = null;
        try
        {
            if (base.DataContext is AdjoiningParcelInfoDialogViewModel viewModel)
            {
                selectionResult = await viewModel.SelectPolygonAsync();
            }
        }
        catch (Exception ex2)
        {
            ex = ex2;
        }
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(delegate
        {
            if (!isClosed)
            {
                Show();
                Activate();
            }
        });
        if (ex != null)
        {
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
        if (base.DataContext is AdjoiningParcelInfoDialogViewModel adjoiningParcelInfoDialogViewModel)
        {
            adjoiningParcelInfoDialogViewModel.ApplySelectionResult(selectionResult);
        }
    }

    private async Task OnRequestSegmentLabelerAsync()
    {
        if (base.IsVisible)
        {
            Hide();
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate
        {
            base.Owner?.Activate();
        }, Avalonia.Threading.DispatcherPriority.Background);
        Exception ex = null;
        try
        {
            if (base.DataContext is AdjoiningParcelInfoDialogViewModel viewModel)
            {
                await viewModel.RunSegmentLabeler();
            }
        }
        catch (Exception ex2)
        {
            ex = ex2;
        }
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(delegate
        {
            if (!isClosed)
            {
                Show();
                Activate();
            }
        });
        if (ex != null)
        {
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        global::Avalonia.Controls.INameScope s = global::Avalonia.Controls.NameScopeExtensions.FindNameScope((global::Avalonia.LogicalTree.ILogical)this);
        ParcelCanvas = (global::Avalonia.Controls.Canvas)(s?.Find(global::Localization.StringTable.CO()));
        CheckBoxOne = (global::Avalonia.Controls.CheckBox)(s?.Find(global::Localization.StringTable.Co()));
        CheckBoxTwo = (global::Avalonia.Controls.CheckBox)(s?.Find(global::Localization.StringTable.CP()));
        CheckBoxThree = (global::Avalonia.Controls.CheckBox)(s?.Find(global::Localization.StringTable.Cp()));
        CheckBoxFour = (global::Avalonia.Controls.CheckBox)(s?.Find(global::Localization.StringTable.CQ()));
        CheckBoxFive = (global::Avalonia.Controls.CheckBox)(s?.Find(global::Localization.StringTable.Cq()));
        CheckBoxSix = (global::Avalonia.Controls.CheckBox)(s?.Find(global::Localization.StringTable.CR()));
        SecondCanvas = (global::Avalonia.Controls.Canvas)(s?.Find(global::Localization.StringTable.Cr()));
        TextBlockOne = (global::Avalonia.Controls.TextBlock)(s?.Find(global::Localization.StringTable.CS()));
        TextBoxOne = (global::Avalonia.Controls.TextBox)(s?.Find(global::Localization.StringTable.Cs()));
        TextBlockTwo = (global::Avalonia.Controls.TextBlock)(s?.Find(global::Localization.StringTable.CT()));
        TextBoxTwo = (global::Avalonia.Controls.TextBox)(s?.Find(global::Localization.StringTable.Ct()));
        ThirdCanvas = (global::Avalonia.Controls.Canvas)(s?.Find(global::Localization.StringTable.CU()));
        TextBlockThree = (global::Avalonia.Controls.TextBlock)(s?.Find(global::Localization.StringTable.Cu()));
        TextBoxThree = (global::Avalonia.Controls.TextBox)(s?.Find(global::Localization.StringTable.CV()));
        TextBlockFour = (global::Avalonia.Controls.TextBlock)(s?.Find(global::Localization.StringTable.Cv()));
        TextBoxFour = (global::Avalonia.Controls.TextBox)(s?.Find(global::Localization.StringTable.CW()));
        FourthCanvas = (global::Avalonia.Controls.Canvas)(s?.Find(global::Localization.StringTable.Cw()));
        ButtonOne = (global::Avalonia.Controls.Button)(s?.Find(global::Localization.StringTable.CX()));
        ButtonTwo = (global::Avalonia.Controls.Button)(s?.Find(global::Localization.StringTable.Cx()));
        ButtonThree = (global::Avalonia.Controls.Button)(s?.Find(global::Localization.StringTable.Bc()));
        ButtonFour = (global::Avalonia.Controls.Button)(s?.Find(global::Localization.StringTable.CY()));
    }
}
