using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.UI;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using Localization;
using SkiaSharp;
using Xunit;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class DrawingTests
{
    /// <summary>
    /// In the main window: PLINE's typed points and a bare Enter in the command box leave one open
    /// polyline; MOVE takes a mouse pick, Enter, a base and a target; a mouse drag spans a
    /// selection window; dragging a grip moves that vertex. The unlicensed gate refuses PLINE and
    /// MOVE typed as names in the box (both need a licence), so those two start on the document's
    /// command manager; their points and Enters are typed into the box.
    /// </summary>
    [AvaloniaFact]
    public void MainWindowDrawsWithTypedPointsEnterAndTheMouse()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        TextBox commandBox = window.GetVisualDescendants().OfType<TextBox>().First(box => box.Name == "DockedCommandBox");
        CadCanvas canvas = window.GetVisualDescendants().OfType<CadCanvas>().Single();
        CadInputController commands = viewModel.CommandManager;
        viewModel.Engine.Viewport.SetView(10.0, 100.0, 200.0);
        Point Screen(double x, double y)
        {
            (double sx, double sy) = viewModel.Engine.Viewport.WorldToScreenCoords(new ScPoint(x, y, 0d));
            return canvas.TranslatePoint(new Point(sx, sy), window)!.Value;
        }

        void Type(string text)
        {
            commandBox.Focus();
            if (text.Length > 0)
            {
                window.KeyTextInput(text);
            }

            window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
        }

        void Drag(Point from, Point to)
        {
            window.MouseDown(from, MouseButton.Left);
            window.MouseMove(to);
            window.MouseUp(to, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        commands.SubmitInput(StringTable.GetString5604());
        foreach (string text in new[] { "0,0", "10,0", "10,10", "" })
        {
            Type(text);
        }

        var polyline = Assert.IsType<ScPolyline>(Assert.Single(viewModel.Engine.Entities));
        Assert.Equal(3, polyline.Vertices.Count);
        Assert.False(polyline.IsClosed);
        Assert.False(commands.IsUserCommandActive);

        commands.SubmitInput(StringTable.GetString5559());
        Drag(Screen(5, 0), Screen(5, 0));
        foreach (string text in new[] { "", "0,0", "1,2" })
        {
            Type(text);
        }

        Assert.Equal((1d, 2d), (polyline.Vertices[0].PreciseX, polyline.Vertices[0].PreciseY));
        Assert.False(commands.IsUserCommandActive);

        viewModel.Engine.Selection.DeselectAll(viewModel.Engine.Entities);
        Drag(Screen(0, 0), Screen(12, 13));
        Assert.Contains(polyline, viewModel.Engine.Selection.SelectedEntities);
        Drag(Screen(11, 2), Screen(20, 4));
        Assert.Equal((20d, 4d), (polyline.Vertices[1].PreciseX, polyline.Vertices[1].PreciseY));
        window.Hide();
    }

    /// <summary>
    /// At 1024x700 the wrapped toolbar leaves the drawing area shorter than the command history's
    /// height: the history box stays inside that area, below the toolbar, and still shows.
    /// </summary>
    [AvaloniaFact]
    public void CommandHistoryStaysBelowTheWrappedToolbar()
    {
        using var home = new UserFolderScope();
        var window = new MainWindow { DataContext = new MainWindowViewModel(null, null, null, null, null, null, null), Width = 1024, Height = 700 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Control Find(string name) => window.GetVisualDescendants().OfType<Control>().First(control => control.Name == name);
        Point historyTop = Find("RightScrollViewer").TranslatePoint(default, window)!.Value;
        Point areaTop = Find("OverlayGrid").TranslatePoint(default, window)!.Value;
        Assert.InRange(historyTop.Y, areaTop.Y, double.MaxValue);
        Assert.True(Find("RightScrollViewer").Bounds.Height > 0);
        window.Hide();
    }

    /// <summary>
    /// MTEXT (licensed, so started on the command manager) with a 20 x 6 box typed into the
    /// command box: the in-place editor opens although its formatting toolbar leaves less than a
    /// line on the canvas, and Ctrl+Enter there commits the typed text and closes the editor.
    /// </summary>
    [AvaloniaFact]
    public void MTextEditorOnANarrowBoxCommitsOnCtrlEnter()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        TextBox Find(string name) => window.GetVisualDescendants().OfType<TextBox>().First(box => box.Name == name);
        viewModel.CommandManager.SubmitInput(StringTable.GetString4868());
        foreach (string corner in new[] { "0,0", "20,6" })
        {
            Find("DockedCommandBox").Focus();
            window.KeyTextInput(corner);
            window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
        }

        window.KeyTextInput("Lot 2 north");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        bool editorOpen = Find("heightTextBox2").IsEffectivelyVisible;
        // Escape closes an editor left open, so a failure below still lets the run end.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        window.Hide();
        Assert.False(editorOpen);
        Assert.Equal("Lot 2 north", Assert.IsType<ScMText>(Assert.Single(viewModel.Engine.Entities)).Text);
    }

    /// <summary>
    /// Typed into an open document's command manager: FILLET R 2 on two lines meeting at a corner
    /// gives an arc tangent to both; ARC through three points passes through the second whichever
    /// way they run; RECTANG F 1 gives corners rounded with radius 1.
    /// </summary>
    [Fact]
    public void FilletArcAndRoundedRectangleGiveTheirGeometry()
    {
        var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
        CadInputController input = document.CommandManager;
        document.Engine.Viewport.SetView(20.0, 0.0, 0.0);
        void Type(params string[] texts)
        {
            foreach (string text in texts)
            {
                input.SubmitInput(text);
            }
        }

        (double X, double Y)[] Points(ScEntity entity) => entity.GetGripPoints().Select(grip => (Math.Round(grip.WorldPoint.PreciseX, 4), Math.Round(grip.WorldPoint.PreciseY, 4))).ToArray();

        Type(StringTable.GetString5323(), "0,5", "0,0", "5,0", "");
        Type(StringTable.GetString5331(), StringTable.RadiusOption(), "2");
        input.HandlePointPick(new ScPoint(0d, 4d));
        input.HandlePointPick(new ScPoint(4d, 0d));
        var fillet = Assert.Single(document.Engine.Entities.OfType<ScArc>());
        Assert.Equal((2d, 2d), Points(fillet)[3]);
        Assert.Equal([(0d, 2d), (2d, 0d)], new[] { Points(fillet)[0], Points(fillet)[2] }.Order());
        document.Engine.ReplaceEntities([]);

        Type(StringTable.GetString5549(), "0,0", "1,1", "2,0");
        Type(StringTable.GetString5549(), "2,0", "1,1", "0,0");
        Assert.Equal([(1d, 1d), (1d, 1d)], document.Engine.Entities.Select(arc => Points(arc)[1]));
        document.Engine.ReplaceEntities([]);

        Type(StringTable.GetString17088(), "F", "1", "0,0", "4,3");
        Type(StringTable.GetString17088(), "F", "0", "");
        var rectangle = Assert.IsType<ScPolyline>(Assert.Single(document.Engine.Entities));
        Assert.Equal(8, rectangle.Vertices.Count);
        Assert.All(rectangle.GetSegmentPoints(0), point => Assert.Equal(1d, ScPoint.PreciseDistance(point, new ScPoint(1d, 1d)), 4));
        Assert.All(rectangle.GetSegmentPoints(4), point => Assert.Equal(1d, ScPoint.PreciseDistance(point, new ScPoint(3d, 2d)), 4));
    }

    /// <summary>
    /// Deleting the entities on a layer takes them out of the drawing and leaves the others.
    /// </summary>
    [Fact]
    public void DeletingALayersEntitiesTakesThemOut()
    {
        var drawing = new CadDrawing();
        var kept = new ScLine(new ScPoint(0d, 0d), new ScPoint(1d, 0d), "ROADS", "Black", "Continuous");
        drawing.AddEntityInternal(new ScLine(new ScPoint(0d, 1d), new ScPoint(1d, 1d), "NOTES", "Black", "Continuous"));
        drawing.AddEntityInternal(kept);
        drawing.AddEntityInternal(new ScLine(new ScPoint(0d, 2d), new ScPoint(1d, 2d), "NOTES", "Black", "Continuous"));

        Assert.Equal(2, drawing.DeleteEntitiesOnLayer("NOTES"));
        Assert.Equal([kept], drawing.Entities);
    }

    /// <summary>
    /// The select-on-same-layer tool, on a pick of one NOTES line, selects both NOTES lines and
    /// keeps every entity in the drawing.
    /// </summary>
    [Fact]
    public void SelectOnSameLayerSelectsThePickedLayersEntities()
    {
        var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
        var notes = new ScLine(new ScPoint(0d, 0d), new ScPoint(10d, 0d), "NOTES", "Black", "Continuous");
        var other = new ScLine(new ScPoint(0d, 5d), new ScPoint(10d, 5d), "NOTES", "Black", "Continuous");
        document.Engine.AddEntityInternal(notes);
        document.Engine.AddEntityInternal(other);
        document.Engine.AddEntityInternal(new ScLine(new ScPoint(0d, 9d), new ScPoint(10d, 9d), "ROADS", "Black", "Continuous"));
        document.Engine.Viewport.SetView(20.0, 0.0, 0.0);

        document.CommandManager.SetTool(Collections.CadToolKind.Commit);
        document.CommandManager.HandlePointPick(new ScPoint(5d, 0d));

        Assert.Equal(3, document.Engine.Entities.Count);
        Assert.Equal([notes, other], document.Engine.Selection.SelectedEntities);
    }

    /// <summary>
    /// Cleaning up adjoining lines keeps a Boundary polyline that no other outline covers.
    /// </summary>
    [Fact]
    public void AdjoiningLineCleanupKeepsABoundaryPolylineNothingElseCovers()
    {
        var drawing = new CadDrawing();
        var boundary = new ScPolyline([new ScPoint(0d, 0d), new ScPoint(30d, 0d), new ScPoint(30d, 20d), new ScPoint(0d, 20d)], Platform.LayerStandards.Boundary, isClosed: true);
        drawing.AddEntityInternal(boundary);

        new Platform.AdjoiningLineCleaner().CleanupAdjoiningLines(drawing);
        Assert.Equal([boundary], drawing.Entities);
    }

    /// <summary>
    /// A mapping row OLD=NEW leaves a layer already named NEW, and its entities, on NEW.
    /// </summary>
    [Fact]
    public void LayerMappingLeavesALayerAlreadyOnItsTarget()
    {
        using var home = new UserFolderScope();
        var drawing = new CadDrawing();
        drawing.Layers.Add(new GalriNor.App.CAD.Models.CadLayer("NEW"));
        var line = new ScLine(new ScPoint(0d, 0d), new ScPoint(1d, 0d), "NEW", "Black", "Continuous");
        drawing.AddEntityInternal(line);
        string path = Path.Combine(home.Root, "LayerMapping.txt");
        File.WriteAllText(path, "OLD=NEW\n");

        new Boundary.LayerMappingLoader().ApplyMapping(drawing, path);
        Assert.NotNull(drawing.Layers.TryFindByName("NEW"));
        Assert.Null(drawing.Layers.TryFindByName("OLD"));
        Assert.Equal("NEW", line.LayerName);
    }

    /// <summary>
    /// On the sketchpad, the eraser passes over a stroke on a locked layer; removing a layer that
    /// holds a stroke and undoing brings back both the layer and its stroke.
    /// </summary>
    [Fact]
    public void SketchpadEraserSkipsLockedLayersAndLayerRemovalCanBeUndone()
    {
        var sketchpad = new SketchpadModel();
        sketchpad.Enable();
        void Stroke(double y)
        {
            sketchpad.SetActiveTool(GalriNor.App.CAD.Sketching.SketchTool.Pen);
            sketchpad.BeginOperationAt(new ScPoint(0d, y), 0.5f);
            sketchpad.ExtendOperation(new ScPoint(10d, y), 0.5f);
            sketchpad.TryCommitOperation();
        }

        Stroke(0d);
        sketchpad.SetLayerLocked(sketchpad.ActiveLayerId, true);
        sketchpad.SetActiveTool(GalriNor.App.CAD.Sketching.SketchTool.Eraser);
        Assert.False(sketchpad.BeginOperationAt(new ScPoint(5d, 0d), 0.5f));
        Assert.Single(sketchpad.Items);

        Guid second = sketchpad.AddLayer("B");
        Stroke(5d);
        Assert.True(sketchpad.RemoveLayer(second));
        sketchpad.Undo();
        Assert.Contains(sketchpad.Layers, layer => layer.Id == second);
        Assert.Contains(sketchpad.Items, item => item.LayerId == second);
    }

    /// <summary>
    /// Mirrored about the X axis: an arc from 90 to 180 degrees runs from (0,-1) to (-1,0); a block
    /// holding a line to (1,1) and an arc from 0 to 90 degrees gives a line to (1,-1) and an arc
    /// from (0,-1) to (1,0).
    /// </summary>
    [Fact]
    public void MirroredArcsAndBlocksLandOnTheirReflection()
    {
        (double X, double Y)[] Ends(ScArc arc) => arc.GetGripPoints().Where((grip, index) => index is 0 or 2)
            .Select(grip => (Math.Round(grip.WorldPoint.PreciseX, 4), Math.Round(grip.WorldPoint.PreciseY, 4))).Order().ToArray();
        ScPoint origin = new(0d, 0d), xAxis = new(1d, 0d);
        var arc = new ScArc(origin, 1f, 90f, 90f, "0", "WHITE", "CONTINUOUS", -1f);
        arc.Mirror(origin, xAxis);
        Assert.Equal([(-1d, 0d), (0d, -1d)], Ends(arc));

        var definition = new ScBlockDefinition("B", origin, [new ScLine(origin, new ScPoint(1d, 1d), "0", "WHITE", "CONTINUOUS"), new ScArc(origin, 1f, 0f, 90f, "0", "WHITE", "CONTINUOUS", -1f)]);
        var block = new ScBlockReference(definition, origin, 1f, 0f, "0", "WHITE", "CONTINUOUS");
        block.Mirror(origin, xAxis);
        var flattened = block.GetFlattenedEntities();
        var line = Assert.IsType<ScLine>(flattened[0]);
        Assert.Equal((1d, -1d), (Math.Round(line.End.PreciseX, 4), Math.Round(line.End.PreciseY, 4)));
        Assert.Equal([(0d, -1d), (1d, 0d)], Ends(Assert.IsType<ScArc>(flattened[1])));
    }

    /// <summary>
    /// PEDIT, Multiple, a window round an open polyline (0,0)-(10,0), a line (10,0)-(10,10) and a
    /// closed square beside them, then Join: the polyline runs (0,0),(10,0),(10,10) and the square,
    /// which joins nothing, stays; Reverse then runs the polyline (10,10),(10,0),(0,0).
    /// </summary>
    [Fact]
    public void PEditJoinKeepsAnUnjoinedRingAndReverseRunsThePolylineBack()
    {
        var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
        var open = new ScPolyline([new ScPoint(0d, 0d), new ScPoint(10d, 0d)], "0");
        var square = new ScPolyline([new ScPoint(20d, 0d), new ScPoint(25d, 0d), new ScPoint(25d, 5d), new ScPoint(20d, 5d)], "0", isClosed: true);
        document.Engine.AddEntityInternal(open);
        document.Engine.AddEntityInternal(new ScLine(new ScPoint(10d, 0d), new ScPoint(10d, 10d), "0", "WHITE", "CONTINUOUS"));
        document.Engine.AddEntityInternal(square);
        (double X, double Y)[] Vertices() => open.Vertices.Select(vertex => (vertex.PreciseX, vertex.PreciseY)).ToArray();

        var pedit = new GalriNor.App.CAD.Commands.PEditCommand(document.Engine, document.CommandLine);
        pedit.Start();
        pedit.HandleTextInput(StringTable.BBx());
        pedit.SelectWindow(new ScPoint(-1d, -1d), new ScPoint(30d, 11d), false);
        pedit.HandleTextInput("");
        pedit.HandleTextInput(StringTable.aZm());
        Assert.Equal([open, square], document.Engine.Entities);
        Assert.Equal([(0d, 0d), (10d, 0d), (10d, 10d)], Vertices());

        pedit.HandleTextInput(StringTable.aZl());
        Assert.Equal([(10d, 10d), (10d, 0d), (0d, 0d)], Vertices());
    }

    /// <summary>
    /// CHAMFER T N, then T and a bare answer at the prompt showing No trim keeps no trim.
    /// </summary>
    [Fact]
    public void ChamferTrimPromptKeepsTheShownSettingOnABareAnswer()
    {
        var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
        var chamfer = new GalriNor.App.CAD.Commands.ChamferCommand(document.Engine, document.CommandLine);
        chamfer.Start();
        foreach (string text in new[] { StringTable.TrimOption(), StringTable.NoTrimOption(), StringTable.TrimOption(), "" })
        {
            chamfer.HandleTextInput(text);
        }

        Assert.Equal(2, document.CommandLine.History.Count(line => line == StringTable.NoTrimEnabled()));
        Assert.DoesNotContain(StringTable.TrimEnabled(), document.CommandLine.History);
    }

    /// <summary>
    /// A 20 x 10 rectangle plotted upside down, fitted, with a 30 mm X offset, on a 200 x 200 point
    /// page at 1 point per mm: turned about the page centre it spans x -22 to 162, and its edge near
    /// the top of the page shows from the printable margin at x 8, not only from x 38 where the
    /// unturned plot window starts.
    /// </summary>
    [Fact]
    public void UpsideDownPlotWithAnOffsetKeepsTheTurnedContent()
    {
        var drawing = new CadDrawing();
        drawing.AddEntityInternal(new ScPolyline([new ScPoint(0d, 0d), new ScPoint(20d, 0d), new ScPoint(20d, 10d), new ScPoint(0d, 10d)], "0", isClosed: true));
        var settings = new GalriNor.App.Services.Plotting.PlotSettings { PlotUpsideDown = true, OffsetXMillimeters = 30 };
        using var bitmap = new SKBitmap(200, 200);
        using (var canvas = new SKCanvas(bitmap))
        {
            new Workflows.PlotRenderer().RenderPage(canvas, drawing, settings, 200f, 200f, 1f);
        }

        Assert.NotEqual(SKColors.White, bitmap.GetPixel(20, 54));
    }

    /// <summary>
    /// Scale blocks: the scale 0,5X picked from the dialog's list and applied sets the block
    /// reference's scale to 0.5.
    /// </summary>
    [AvaloniaFact]
    public async Task ScaleBlocksAppliesAScalePickedFromItsList()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        ScPoint origin = new(0d, 0d);
        var definition = new ScBlockDefinition("tree", origin, [new ScLine(origin, new ScPoint(1d, 1d), "0", "WHITE", "CONTINUOUS")]);
        var block = new ScBlockReference(definition, origin, 1f, 0f, "0", "WHITE", "CONTINUOUS");
        viewModel.Engine.AddEntityWithUndo(block);
        viewModel.ShowMessageAsync = (_, _) => Task.CompletedTask;
        viewModel.ShowScaleBlocksDialogAsync = dialog =>
        {
            dialog.ScaleText = "0,5X";
            dialog.ApplyScaleCommand.Execute(null);
            return Task.FromResult(false);
        };

        await DrawingFileTests.Commands(viewModel).ShowScaleBlocksAsync();

        Assert.Equal(0.5f, block.ScaleX);
    }

    /// <summary>
    /// Dragging the start grip of one of two leaders in a coordinate label group moves only that
    /// leader's start; the other leader stays on the label.
    /// </summary>
    [Fact]
    public void LeaderStartGripDragInALabelGroupLeavesTheOtherLeader()
    {
        var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
        CadDrawing drawing = document.Engine;
        drawing.Viewport.SetView(20.0, 0.0, 0.0);
        var dragged = new ScLeader(new ScPoint(0d, 0d), new ScPoint(5d, 4d), 1f, "COORD", "ByLayer", "Continuous", 0f);
        var other = new ScLeader(new ScPoint(-4d, 0d), new ScPoint(5d, 4d), 1f, "COORD", "ByLayer", "Continuous", 0f);
        foreach (ScLeader leader in new[] { dragged, other })
        {
            leader.SetXData(new GalriNor.App.CAD.Models.CadXData { ApplicationName = StringTable.dGG(), Items = [GalriNor.App.CAD.Models.CadXDataItem.FromString(StringTable.dgT()), GalriNor.App.CAD.Models.CadXDataItem.FromString("GroupId=1")] });
            drawing.AddEntityInternal(leader);
        }

        drawing.Selection.SetSelection(drawing.Entities, dragged);
        Assert.True(document.GripService.BeginEdit(drawing.Viewport.WorldToScreen(dragged.Start)));
        document.GripService.ApplyEdit(new ScPoint(1d, -2d));
        document.GripService.EndEdit();

        Assert.Equal((1d, -2d), (dragged.Start.PreciseX, dragged.Start.PreciseY));
        Assert.Equal((5d, 4d), (other.End.PreciseX, other.End.PreciseY));
    }

    /// <summary>
    /// The lock-layer-of-picked-entity tool, on a pick of one NOTES line, locks NOTES and keeps
    /// both NOTES lines in the drawing.
    /// </summary>
    [Fact]
    public void LockLayerOfPickedEntityLocksItAndKeepsItsEntities()
    {
        var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
        document.Engine.Layers.Add(new GalriNor.App.CAD.Models.CadLayer("NOTES"));
        document.Engine.AddEntityInternal(new ScLine(new ScPoint(0d, 0d), new ScPoint(10d, 0d), "NOTES", "Black", "Continuous"));
        document.Engine.AddEntityInternal(new ScLine(new ScPoint(0d, 5d), new ScPoint(10d, 5d), "NOTES", "Black", "Continuous"));
        document.Engine.Viewport.SetView(20.0, 0.0, 0.0);

        document.CommandManager.SetTool(Collections.CadToolKind.Normalize);
        document.CommandManager.HandlePointPick(new ScPoint(5d, 0d));

        Assert.Equal(2, document.Engine.Entities.Count);
        Assert.True(document.Engine.Layers.FindLayer("NOTES")!.IsLocked);
    }

    /// <summary>
    /// Segment intersection with endpoints counted finds (10,0) where two segments meet end to end,
    /// and nothing for (0,0)-(10,0) and (20,1)-(20,5), whose lines meet outside both.
    /// </summary>
    [Fact]
    public void SegmentIntersectionWithEndpointsStaysWithinBothSegments()
    {
        Assert.True(Geometry.SegmentIntersection.IntersectSegments(new ScPoint(0d, 0d), new ScPoint(10d, 0d), new ScPoint(10d, 0d), new ScPoint(10d, 5d), out ScPoint corner, true));
        Assert.Equal((10d, 0d), (corner.PreciseX, corner.PreciseY));
        Assert.False(Geometry.SegmentIntersection.IntersectSegments(new ScPoint(0d, 0d), new ScPoint(10d, 0d), new ScPoint(20d, 1d), new ScPoint(20d, 5d), out _, true));
    }
}
