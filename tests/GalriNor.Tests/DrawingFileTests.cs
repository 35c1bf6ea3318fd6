using System.Reflection;
using Avalonia.Headless.XUnit;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Commands;
using GalriNor.App.ViewModels;
using Xunit;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class DrawingFileTests
{
    /// <summary>A valid ASCII DXF without subclass markers: a LINE and a closed 4-vertex
    /// LWPOLYLINE on LOTS, a CIRCLE and a TEXT on NOTES.</summary>
    private const string Dxf = "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\nLOTS\n10\n0\n20\n0\n11\n10\n21\n0\n" +
        "0\nLWPOLYLINE\n8\nLOTS\n90\n4\n70\n1\n10\n0\n20\n0\n10\n10\n20\n0\n10\n10\n20\n10\n10\n0\n20\n10\n" +
        "0\nCIRCLE\n8\nNOTES\n10\n5\n20\n5\n40\n2\n0\nTEXT\n8\nNOTES\n10\n1\n20\n1\n40\n0.5\n1\nLOT 7\n0\nENDSEC\n0\nEOF\n";

    /// <summary>
    /// Through the main window's command handlers (the licensed commands' callbacks, behind the
    /// gate), with the pickers and the Import DWG/DXF dialog answered like a user: the dialog in
    /// Open mode opens the DXF with all four entities; SAVE asks for a project instead of writing
    /// the DXF; Import mode adds the entities to the open drawing; export to out.dxf writes a DXF
    /// that opens again with the same entities; the source DXF never changes.
    /// </summary>
    [AvaloniaFact]
    public async Task DxfOpensImportsSavesAndExportsThroughTheMainWindow()
    {
        using var home = new UserFolderScope();
        string source = Path.Combine(home.Root, "site.dxf");
        File.WriteAllText(source, Dxf);
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        string picked = source;
        bool openMode = true;
        int projectDialogs = 0;
        viewModel.PickExportDwgDxfFileAsync = _ => Task.FromResult<string?>(picked);
        viewModel.ShowCreateProjectDialogAsync = _ =>
        {
            projectDialogs++;
            return Task.FromResult<GalriNor.App.Models.CreateProjectResult?>(null);
        };
        viewModel.ShowImportDwgDxfDialogAsync = dialog =>
        {
            ImportDwgDxfDialogResult? result = null;
            dialog.RequestClose += closed => result = closed;
            dialog.FolderPath = home.Root;
            dialog.SelectedFile = dialog.Files.Single(file => file.FullPath == picked);
            dialog.IsOpenMode = openMode;
            dialog.ImportCommand.Execute(null);
            return Task.FromResult(result!);
        };
        AppCommandContext Commands() => (AppCommandContext)typeof(MainWindowViewModel)
            .GetMethod("BuildCommandContext", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewModel, [false])!;

        await Commands().ShowImportDwgDxfAsync();
        AssertSiteEntities(viewModel.Engine.Entities, 1);
        var opened = viewModel.Engine;

        await Commands().SaveDrawingAsync();
        Assert.Equal(1, projectDialogs);
        Assert.Equal(Dxf, File.ReadAllText(source));

        openMode = false;
        await Commands().ShowImportDwgDxfAsync();
        Assert.Same(opened, viewModel.Engine);
        AssertSiteEntities(viewModel.Engine.Entities, 2);
        Assert.Equal(Dxf, File.ReadAllText(source));

        picked = Path.Combine(home.Root, "out.dxf");
        await Commands().ExportDwgDxfAsync();
        openMode = true;
        await Commands().ShowImportDwgDxfAsync();
        Assert.NotSame(opened, viewModel.Engine);
        AssertSiteEntities(viewModel.Engine.Entities, 2);
    }

    private static void AssertSiteEntities(IReadOnlyList<ScEntity> entities, int copies)
    {
        Assert.Equal(4 * copies, entities.Count);
        Assert.Equal(copies, entities.OfType<ScLine>().Count(line => line.LayerName == "LOTS"));
        Assert.Equal(copies, entities.OfType<ScCircle>().Count(circle => circle.LayerName == "NOTES"));
        Assert.Equal(copies, entities.OfType<ScDText>().Count(text => text.LayerName == "NOTES"));
        Assert.All(entities.OfType<ScPolyline>(), polyline => Assert.True(polyline.IsClosed && polyline.Vertices.Count == 4 && polyline.LayerName == "LOTS"));
        Assert.Equal(copies, entities.OfType<ScPolyline>().Count());
    }
}
