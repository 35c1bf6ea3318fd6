/*
 * Tests for reading RINEX observation files, importing a GNSS project folder, expanding compact
 * RINEX, processing a baseline and driving two GNSS dialogs on the headless UI platform. The
 * file-based tests build RINEX text with the Header helper, write it under the temp folder, run
 * the reader, importer or smoother, and compare the parsed fields. Each of these tests deletes its
 * own temp file or folder in a finally block, so a failed assertion leaves nothing behind. The UI
 * tests show a window, flush the dispatcher with RunJobs after each change, and then read controls
 * from the visual tree.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BaselineProcessing;
using GalriNor.App.Models.Gnss;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using Xunit;

namespace GalriNor.Tests;

/// <summary>
/// Tests share no state; each builds its own inputs, and only the Header helper at the end is
/// common to them.
/// </summary>
public class GnssRinexTests
{
    /// <summary>
    /// A RINEX observation header gives the marker, receiver, antenna, approximate position and
    /// start time; the missing end time is taken from the last epoch record after the header.
    /// </summary>
    [Fact]
    public async Task ObservationHeaderAndEpochsAreRead()
    {
        // A Guid in "N" format gives 32 hex digits with no hyphens, so concurrent runs never write
        // to the same file.
        string path = Path.Combine(Path.GetTempPath(), $"base_{Guid.NewGuid():N}.24o");
        try
        {
            // There is no TIME OF LAST OBS line, so the second epoch record at 11:30:15 is what
            // the end-time assertion below depends on.
            File.WriteAllLines(path,
            [
                Header("     3.04           OBSERVATION DATA    M", "RINEX VERSION / TYPE"),
                Header("BM-12", "MARKER NAME"),
                Header("5012345             TRIMBLE R12         6.10", "REC # / TYPE / VERS"),
                Header("1440912345          TRM115000.00    NONE", "ANT # / TYPE"),
                Header("  -3178544.1234  5369612.4321  1594325.9876", "APPROX POSITION XYZ"),
                Header("        1.5000        0.0000        0.0000", "ANTENNA: DELTA H/E/N"),
                Header("  2024     3     5    10     0    0.0000000     GPS", "TIME OF FIRST OBS"),
                Header("", "END OF HEADER"),
                "> 2024 03 05 10 00  0.0000000  0 12",
                "G01  22345678.123",
                "> 2024 03 05 11 30 15.0000000  0 12",
                "G01  22345679.456",
            ]);

            var file = await new RinexFileReader().ReadFileAsync(path);

            Assert.True(file.IsValidObservationFile);
            Assert.Equal("BM-12", file.MarkerName);
            Assert.Equal("TRIMBLE R12", file.ReceiverType);
            // The expected antenna type keeps the run of spaces between the antenna code and
            // "NONE", exactly as it appears in the header content.
            Assert.Equal(("1440912345", "TRM115000.00    NONE"), (file.AntennaSerial, file.AntennaType));
            // The approximate position properties are nullable, so reading Value also checks that
            // all three were filled.
            Assert.Equal((-3178544.1234, 5369612.4321, 1594325.9876), (file.ApproxEcefX!.Value, file.ApproxEcefY!.Value, file.ApproxEcefZ!.Value));
            Assert.Equal(1.5, file.AntennaInfo.DeltaH);
            // The expected start is the header time taken as is, with a zero offset.
            Assert.Equal(new DateTimeOffset(2024, 3, 5, 10, 0, 0, TimeSpan.Zero), file.ObservationStart);
            Assert.Equal(new DateTimeOffset(2024, 3, 5, 11, 30, 15, TimeSpan.Zero), file.ObservationEnd);
            // A complete header and well-formed epochs should produce no warnings.
            Assert.Empty(file.Warnings);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// A missing file and a header that never ends come back as invalid with warnings, not as
    /// exceptions; a nameless header takes the file name as its marker.
    /// </summary>
    [Fact]
    public async Task MissingOrIncompleteFilesComeBackInvalidWithWarnings()
    {
        var reader = new RinexFileReader();
        // This path is never created, so the call must return a result with exactly one warning
        // instead of throwing.
        var missing = await reader.ReadFileAsync(Path.Combine(Path.GetTempPath(), $"none_{Guid.NewGuid():N}.24o"));
        Assert.False(missing.IsValidObservationFile);
        Assert.Single(missing.Warnings);

        string path = Path.Combine(Path.GetTempPath(), $"rover_{Guid.NewGuid():N}.24o");
        try
        {
            // The file has a start time and one junk line but no MARKER NAME and no END OF HEADER.
            // The test expects the marker to come from the file name and expects two warnings.
            File.WriteAllLines(path, [Header("  2024     3     5    10     0    0.0000000     GPS", "TIME OF FIRST OBS"), "garbage"]);
            var incomplete = await reader.ReadFileAsync(path);
            Assert.False(incomplete.IsValidObservationFile);
            Assert.Equal(Path.GetFileNameWithoutExtension(path), incomplete.MarkerName);
            Assert.Equal(2, incomplete.Warnings.Count);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// A project folder holding one RINEX 4 observation file named with ".rnx" imports it as an
    /// observation file only: no navigation file is counted or listed.
    /// </summary>
    [Fact]
    public async Task RnxObservationFileInAProjectFolderIsNotNavigation()
    {
        // CreateTempSubdirectory makes a new, uniquely named folder, and the finally block deletes
        // it recursively.
        string folder = Directory.CreateTempSubdirectory("gnss_rnx_").FullName;
        try
        {
            // The long file name ends in ".rnx", but the header declares 4.01 OBSERVATION DATA.
            // The test checks that the extension alone does not make the importer treat it as
            // navigation.
            File.WriteAllLines(Path.Combine(folder, "BASE00XXX_R_20240650000_01D_30S_MO.rnx"),
            [
                Header("     4.01           OBSERVATION DATA    M", "RINEX VERSION / TYPE"),
                Header("BASE", "MARKER NAME"),
                Header("  -3178544.1234  5369612.4321  1594325.9876", "APPROX POSITION XYZ"),
                Header("  2024     3     5    10     0    0.0000000     GPS", "TIME OF FIRST OBS"),
                Header("", "END OF HEADER"),
                "> 2024 03 05 10 00  0.0000000  0  1",
                "G01  22345678.123",
            ]);
            // Only the project file path is set, and it points inside the folder that is imported.
            var project = new GnssProject { ProjectFilePath = Path.Combine(folder, "net.gnss") };

            var result = await new GnssProjectImporter().ImportProjectFolderAsync(project, folder);

            Assert.Equal((1, 0), (result.ObservationFileCount, result.NavigationFileCount));
            Assert.Empty(project.NavigationFilePaths);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// A compact RINEX 3 record expands to the epoch line with its clock offset in columns 42-56
    /// and one line per satellite with each observation in a 16-column field.
    /// </summary>
    [Fact]
    public void CompactRinexEpochExpandsToItsObservations()
    {
        // The first two lines are the compact-format banner. The epoch line is padded to 41
        // columns before the satellite list "G01G02", followed by one clock line and one line per
        // satellite whose "3&" fields start new values.
        string compact = string.Join("\n",
            "3.0           COMPACT RINEX FORMAT",
            "CRX2RNX",
            Header("     3.04           OBSERVATION DATA    M", "RINEX VERSION / TYPE"),
            Header("G    2 C1C L1C", "SYS / # / OBS TYPES"),
            Header("", "END OF HEADER"),
            "> 2024 03 05 10 00  0.0000000  0  2".PadRight(41) + "G01G02",
            "1234567",
            "3&22345678123 3&1000",
            " 3&2000");

        // Judging by the indices asserted below, the output has three header lines at 0 to 2,
        // which means the two banner lines are not kept.
        string[] lines = new RinexSmoother().Smooth(compact).Split('\n');

        // The clock digits 1234567 come out as 0.000001234567, which means they are read with
        // twelve decimals.
        Assert.Equal("> 2024 03 05 10 00  0.0000000  0  2       0.000001234567", lines[3]);
        // "3&22345678123" gives 22345678.123 and "3&1000" gives 1.000. Each value takes 14 columns
        // followed by two blank flag columns, and the line stops after the last value.
        Assert.Equal("G01  22345678.123           1.000", lines[4]);
        // The leading space in " 3&2000" leaves G02's first observation empty, so a 16-space blank
        // field comes before 2.000.
        Assert.Equal("G02" + new string(' ', 16) + "         2.000", lines[5]);
    }

    /// <summary>
    /// Processing base A to rover B reports B's position as the rover position.
    /// </summary>
    [Fact]
    public void ProcessedBaselineReportsTheRoverPosition()
    {
        string folder = Directory.CreateTempSubdirectory("galrinor_rtk_").FullName;
        try
        {
            // No observation files are given. Only the station coordinates in degrees and metres
            // are set, and the output folder is a fresh temp folder.
            GnssProject project = new() { OutputFolder = folder };
            project.Stations.Add(new GnssStation { StationName = "A", Latitude = 14.6, Longitude = 121.0, EllipsoidHeight = 50 });
            project.Stations.Add(new GnssStation { StationName = "B", Latitude = 14.61, Longitude = 121.01, EllipsoidHeight = 60 });
            GnssBaseline baseline = new() { FromStationName = "A", ToStationName = "B" };
            project.Baselines.Add(baseline);
            // The expected rover position is station B's own coordinates converted to ECEF.
            var rover = CoordinateConverter.GeodeticToEcef(14.61, 121.01, 60);

            GnssBaselineResult result = new BaselineProcessor().ProcessBaseline(project, baseline, 0);

            Assert.True(result.Success);
            // The three-decimal precision means the positions must agree to the millimetre.
            Assert.Equal(rover.X, result.RoverEcefX!.Value, 3);
            Assert.Equal(rover.Y, result.RoverEcefY!.Value, 3);
            Assert.Equal(rover.Z, result.RoverEcefZ!.Value, 3);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// The GNSS workspace window on a saved network (three fixed baselines) opened on its
    /// adjustment step, with known base A and rovers B and C added while it is open: after Adjust
    /// network the step shows it has a redundant result, the known/unknown control counts 1/2 and
    /// the three result grids fill without reopening, and the baselines step
    /// lists the base-to-rover baselines the star layout rebuilds, with their results and count.
    /// Demoting A in the stations step then clears the results, and the open window's baseline rows
    /// and process buttons show it at once.
    /// </summary>
    [AvaloniaFact]
    public void AdjustShowsItsResultsAndKeepsTheProcessedBaselinesInTheWorkspace()
    {
        // Exact ECEF positions for each station; the Fixed helper takes its baseline deltas from
        // these, so the network is free of error.
        var truth = new Dictionary<string, (double X, double Y, double Z)>
        {
            ["A"] = CoordinateConverter.GeodeticToEcef(14.6, 121.0, 50),
            ["B"] = CoordinateConverter.GeodeticToEcef(14.61, 121.01, 60),
            ["C"] = CoordinateConverter.GeodeticToEcef(14.595, 121.02, 45),
        };
        string folder = Directory.CreateTempSubdirectory("gnss_adjust_").FullName;
        try
        {
            var start = new DateTimeOffset(2024, 3, 5, 8, 0, 0, TimeSpan.Zero);
            var project = new GnssProject { ProjectName = "Net", ProjectFilePath = Path.Combine(folder, "net.gnss") };
            // A is known control, with the same manual WGS84 coordinates in both coordinate sets.
            // B and C start 3 m and -5 m off their true X, so the adjustment must move them. All
            // three stations share a three-hour window.
            List<GnssStation> stations =
            [
                new GnssStation { StationName = "A", IsKnownControl = true, Role = GnssStationRole.KnownControl, CoordinateSource = GnssCoordinateSource.ManualWgs84, KnownLatitude = 14.6, KnownLongitude = 121.0, KnownEllipsoidalHeight = 50, Latitude = 14.6, Longitude = 121.0, EllipsoidHeight = 50, ObservationStart = start, ObservationEnd = start.AddHours(3) },
                new GnssStation { StationName = "B", ApproxEcefX = truth["B"].X + 3, ApproxEcefY = truth["B"].Y, ApproxEcefZ = truth["B"].Z, ObservationStart = start, ObservationEnd = start.AddHours(3) },
                new GnssStation { StationName = "C", ApproxEcefX = truth["C"].X - 5, ApproxEcefY = truth["C"].Y, ApproxEcefZ = truth["C"].Z, ObservationStart = start, ObservationEnd = start.AddHours(3) },
            ];
            // The three baselines form a triangle. They give 9 observed components against 6
            // unknown coordinates for B and C, so 3 are redundant.
            project.Baselines = [Fixed("A", "B"), Fixed("A", "C"), Fixed("B", "C")];
            // Index 9 opens the adjustment step; later the test switches to 4 (baselines) and 3
            // (stations).
            var viewModel = new GnssNetworkViewModel(project) { SelectedWorkflowIndex = 9 };
            var window = new Window { Content = new GnssNetworkDialog(viewModel), Width = 1280, Height = 820 };
            window.Show();
            // Stubbing the message handler means no message box can wait for input during the
            // command.
            viewModel.ShowMessageAsync = (_, _) => Task.CompletedTask;
            // RunJobs lets layout and bindings run, so the visual tree can be searched.
            Dispatcher.UIThread.RunJobs();
            // This CheckBox instance is captured before adjusting, so the later check proves the
            // open view updated without being reopened.
            CheckBox hasResult = window.GetVisualDescendants().OfType<CheckBox>().Single(box => Equals(box.Content, "Has adjustment result"));
            Assert.False(hasResult.IsChecked);
            // The assignment inside the expression sets each station's observation path to an
            // empty file that actually exists on disk.
            stations.ForEach(station => File.WriteAllText(station.RinexObservationPath = Path.Combine(folder, station.StationName + ".24o"), ""));
            stations.ForEach(viewModel.Stations.Add);

            viewModel.AdjustNetworkCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();

            Assert.True(project.AdjustmentResult!.Success);
            Assert.True(hasResult.IsChecked);
            Assert.Equal(viewModel.AdjustmentRedundancyStatusText, Shown("Adjustment redundancy status text"));
            Assert.Equal(("1", "2"), (Shown("Adjustment known control count"), Shown("Adjustment unknown control count")));
            // All three result grids must show three rows each.
            Assert.Equal([3, 3, 3], window.GetVisualDescendants().OfType<DataGrid>().Select(grid => grid.ItemsSource!.Cast<object>().Count()));
            viewModel.SelectedWorkflowIndex = 4;
            Dispatcher.UIThread.RunJobs();
            // The list is found by its ItemsSource being the view model's baseline collection, not
            // by name.
            ListBox list = window.GetVisualDescendants().OfType<ListBox>().Single(box => ReferenceEquals(box.ItemsSource, viewModel.Baselines));
            // After adjusting, only base A's baselines to B and C remain; the original B-C
            // baseline is not among them.
            Assert.Equal(["A-B", "A-C"], list.Items.Cast<GnssBaseline>().Select(baseline => $"{baseline.FromStationName}-{baseline.ToStationName}"));
            Assert.All(list.Items.Cast<GnssBaseline>(), baseline => Assert.True(baseline.Result!.Success));
            Assert.Equal("2", Shown("Baseline count"));
            Assert.True(Button("Process static baseline").IsEffectivelyEnabled);
            viewModel.SelectedWorkflowIndex = 3;
            Dispatcher.UIThread.RunJobs();
            // Station A is selected in the stations list first, so the role combo box below
            // applies to A.
            window.GetVisualDescendants().OfType<ListBox>().Single(box => ReferenceEquals(box.ItemsSource, viewModel.Stations)).SelectedItem = stations[0];
            Dispatcher.UIThread.RunJobs();
            window.GetVisualDescendants().OfType<ComboBox>().Single(box => ReferenceEquals(box.ItemsSource, viewModel.StationRoleOptions)).SelectedItem = GnssStationRole.UnknownControl;
            viewModel.SelectedWorkflowIndex = 4;
            Dispatcher.UIThread.RunJobs();
            // After A is demoted, every baseline must have lost its result.
            Assert.All(project.Baselines, baseline => Assert.Null(baseline.Result));
            List<ListBoxItem> rows = [.. window.GetVisualDescendants().OfType<ListBox>().Single(box => ReferenceEquals(box.ItemsSource, viewModel.Baselines)).GetVisualDescendants().OfType<ListBoxItem>()];
            Assert.Equal(2, rows.Count);
            // None of the remaining rows may still show a "Fixed" status text.
            Assert.All(rows, row => Assert.DoesNotContain("Fixed", row.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text)));
            Assert.False(Button("Process static baseline").IsEffectivelyEnabled || Button("Process baselines").IsEffectivelyEnabled);
            window.Close();

            // Returns the text of the last TextBlock in the first StackPanel whose first TextBlock
            // equals the label, which matches a label-then-value layout.
            string? Shown(string label) => window.GetVisualDescendants().OfType<StackPanel>()
                .First(panel => panel.Children.OfType<TextBlock>().FirstOrDefault()?.Text == label).Children.OfType<TextBlock>().Last().Text;
            // Matches the first Button whose Content equals the given text.
            Button Button(string content) => window.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, content));
        }
        finally
        {
            Directory.Delete(folder, true);
        }

        // Each delta is truth[to] minus truth[from]; for A-B that is B's ECEF minus A's. The
        // result is marked a successful fixed solution with an RMS of 0.005.
        GnssBaseline Fixed(string from, string to) => new()
        {
            FromStationName = from,
            ToStationName = to,
            Result = new GnssBaselineResult { Success = true, SolutionStatus = GnssSolutionStatus.Fixed, Rms = 0.005, DeltaEcefX = truth[to].X - truth[from].X, DeltaEcefY = truth[to].Y - truth[from].Y, DeltaEcefZ = truth[to].Z - truth[from].Z },
        };
    }

    /// <summary>
    /// Converting with the output folder box cleared fails at the folder: the failure goes to the
    /// command line and the converter dialog's Add files and Convert buttons are enabled again.
    /// </summary>
    [AvaloniaFact]
    public void ConvertWithAClearedOutputFolderEnablesTheButtonsAgain()
    {
        var logged = new List<string>();
        // Every command-line message is captured in a list, so the test can read the last one.
        var viewModel = new RinexConverterViewModel(Path.Combine(Path.GetTempPath(), "site.dwg")) { LogToCommandLine = logged.Add };
        var window = new Window { Content = new RinexConverterDialog(viewModel) };
        window.Show();
        // The picker stub supplies one receiver file name without showing a dialog.
        viewModel.PickReceiverFilesAsync = () => Task.FromResult<IReadOnlyList<string>>(["base.dat"]);
        viewModel.AddReceiverFilesCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // The output folder is cleared through the named TextBox, the way a user would clear it.
        window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Name == "OutputPathTextBox").Text = string.Empty;
        Button convert = window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Convert"));

        // The Convert button's own bound command is run, not a command looked up on the view
        // model.
        convert.Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();

        // "(Parameter 'path')" is the suffix .NET adds to an ArgumentException message that names
        // the path parameter.
        Assert.Contains("(Parameter 'path')", logged[^1]);
        Assert.True(convert.IsEffectivelyEnabled);
        Assert.True(window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Add files")).IsEffectivelyEnabled);
        // The window is hidden rather than closed.
        window.Hide();
    }

    /// <summary>
    /// Pads the content to 60 characters so the label starts at column 61; for example, "BM-12"
    /// gets 55 spaces before "MARKER NAME". Content longer than 60 characters is not cut, because
    /// PadRight never truncates.
    /// </summary>
    private static string Header(string content, string label) => content.PadRight(60) + label;
}
