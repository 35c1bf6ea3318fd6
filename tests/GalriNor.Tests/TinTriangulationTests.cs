using Avalonia.Headless.XUnit;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;
using GalriNor.App.ViewModels;
using Localization;
using Xunit;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class TinTriangulationTests
{
    // A 10 x 10 square with four inner points. Without the breakline the Delaunay mesh joins
    // (5,3)-(5,7); the breakline (1,5)-(9,5) crosses that edge, so the mesh must take it instead.
    private static readonly TinPoint[] Points =
    [
        new(0, 0, 10), new(10, 0, 11), new(10, 10, 12), new(0, 10, 13),
        new(5, 3, 14), new(5, 7, 15), new(1, 5, 16), new(9, 5, 17)
    ];

    private static readonly TinBreakline Breakline = new()
    {
        Vertices = [new TinPoint(1, 5, 16), new TinPoint(9, 5, 17)]
    };

    [Fact]
    public void ConstrainedMeshKeepsTheBreaklineAsAnEdge()
    {
        var triangles = new TriangulationService().Triangulate(Points, [Breakline], conformingDelaunay: false);

        // 8 points, 4 of them on the hull: 2 * 8 - 4 - 2 = 10 triangles, no point added.
        Assert.Equal(10, triangles.Count);
        var edges = triangles.SelectMany(t => t.Edges).ToList();
        var breaklineEdge = new TinEdge(Breakline.Vertices[0], Breakline.Vertices[1]);
        Assert.Contains(edges, edge => edge.Matches(breaklineEdge, 1e-9));
        Assert.DoesNotContain(edges, edge => edge.Matches(new TinEdge(Points[4], Points[5]), 1e-9));
        Assert.All(triangles.SelectMany(t => new[] { t.VertexA, t.VertexB, t.VertexC }), vertex => Assert.Contains(vertex, Points));
        Assert.Equal(100, triangles.Sum(t => t.Area2D), 9);
    }

    [Fact]
    public void ConformingMeshCoversTheHullWithoutCrossingTheBreakline()
    {
        var triangles = new TriangulationService().Triangulate(Points, [Breakline], conformingDelaunay: true);

        Assert.Equal(100, triangles.Sum(t => t.Area2D), 9);
        foreach (var edge in triangles.SelectMany(t => t.Edges))
        {
            // No edge passes from one side of y = 5 to the other between x = 1 and x = 9.
            var crosses = (edge.Start.Y - 5) * (edge.End.Y - 5) < 0 &&
                          Between(edge.Start.X + (5 - edge.Start.Y) * (edge.End.X - edge.Start.X) / (edge.End.Y - edge.Start.Y));
            Assert.False(crosses);
        }

        static bool Between(double x) => x > 1 && x < 9;
    }

    /// <summary>
    /// Enter on a selection holding a polyline whose XData has a null item: reading the inputs
    /// fails, the command reports it and still completes instead of hanging with picks disabled.
    /// </summary>
    [AvaloniaFact]
    public void GenerateMeshCompletesWhenReadingTheSelectionFails()
    {
        var drawing = new CadImport.CadDrawing();
        var polyline = new ScPolyline([new(0, 0, 1), new(10, 0, 2), new(10, 10, 3)], "0");
        polyline.XData.Items.Add(null!);
        drawing.AddEntityWithUndo(polyline);
        var command = new GalriNor.App.CAD.Commands.GenerateTinMeshSelectionCommand(drawing, new CadImport.CommandHistory(),
            new GenerateTinSurfaceDialogResult(GenerateTinSurfaceDialogAction.Generate, true, null, GenerateTinSurfaceMeshType.Net, "T1", null));
        command.OnSelectionResult([polyline], GalriNor.App.CAD.Models.CadSelectionResultKind.Picked, false);

        Assert.True(command.HandleTextInput(""));

        Assert.True(command.Completion.IsCompleted);
        Assert.True(command.IsComplete);
    }

    /// <summary>
    /// The TIN section command with "Pick section line" over a 5 x 5 grid TIN rising 1 per 10 east:
    /// two picked points draw the section line and the sampled profile, which rises with the TIN.
    /// </summary>
    [AvaloniaFact]
    public async Task PickSectionLineDrawsTheProfileOverTheTin()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        var grid = Enumerable.Range(0, 25).Select(number => new TinPoint(10 * (number % 5), 10 * (number / 5), 100 + number % 5)).ToList();
        TinSurface surface = new TinSurfaceService().BuildSurface(grid, null, new TinGenerationOptions());
        viewModel.Engine.AddEntityWithUndo(new ScTinSurface(surface, surface.LayerName, StringTable.ceP(), StringTable.ceP(), 0.25f));
        viewModel.ShowTinSectionDialogAsync = dialog =>
        {
            var closed = new TaskCompletionSource<TinSectionDialogResult>();
            dialog.RequestClose += result => closed.TrySetResult(result);
            dialog.PickSectionLineCommand.Execute(null);
            return closed.Task;
        };

        await PanelBindingTests.Run(viewModel, "RunTinSectionAsync");
        viewModel.CommandManager.SubmitInput("2,20");
        viewModel.CommandManager.SubmitInput("38,20");

        var line = Assert.Single(viewModel.Engine.Entities.OfType<ScLine>(), entity => entity.LayerName == StringTable.Text29192());
        Assert.Equal((2d, 20d, 38d, 20d), (line.Start.PreciseX, line.Start.PreciseY, line.End.PreciseX, line.End.PreciseY));
        var profile = Assert.Single(viewModel.Engine.Entities.OfType<ScPolyline>(), entity => !entity.IsClosed).Vertices;
        Assert.Equal(9, profile.Count);
        Assert.Equal(36, profile[^1].PreciseY - profile[0].PreciseY, 6);
    }
}
