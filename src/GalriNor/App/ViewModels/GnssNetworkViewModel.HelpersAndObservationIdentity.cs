/*
 * Static and instance helpers for the GNSS network view model turn baselines, RTKLIB installation
 * state and file names into display text. They classify imported files by extension, resolve
 * relative paths against the application folder and current directory, and supply the small
 * predicates used to pick out the active profile, tab, workflow, CRS, import file and baseline.
 * All user-facing strings come from StringTable, and RefreshLocalizedText re-raises property
 * change notifications so bindings re-read them without any state being rebuilt. The nested
 * TutorialObservationIdentity is an immutable value type whose nine members together define
 * equality, hashing and deconstruction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaselineProcessing;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Returns one of two fixed messages when there is no baseline or no result yet. Otherwise it
    /// reports whether the config, output and log paths exist on disk. The three existence markers
    /// are computed before the success check so both the failure and the success text end with
    /// them. On failure a blank ErrorMessage is replaced by a table default. On success, a missing
    /// FixedPercentage or Rms falls back to the same table entry that separates the two station
    /// names, and present values use ToString(), so their decimal separator follows the current
    /// culture.
    /// </summary>
    private static string BuildBaselineSummary(GnssBaseline? baseline)
    {
        if (baseline is null)
        {
            return StringTable.dYH();
        }

        if (baseline.Result is null)
        {
            return StringTable.EAD();
        }

        string defaultPath1 = File.Exists(baseline.ConfigPath) ? StringTable.EAE() : StringTable.EAd();
        string defaultPath = File.Exists(baseline.OutputPosPath) ? StringTable.EAF() : StringTable.EAe();
        string defaultPath2 = File.Exists(baseline.LogPath) ? StringTable.EAG() : StringTable.EAf();
        if (!baseline.Result.Success)
        {
            var errorText = string.IsNullOrWhiteSpace(baseline.Result.ErrorMessage) ? StringTable.DBm() : baseline.Result.ErrorMessage;
            return $"{StringTable.EAg()}{errorText}{StringTable.CWp()}{defaultPath1}{StringTable.iR()}{defaultPath}{StringTable.iR()}{defaultPath2}";
        }

        var str1 = baseline.Result.FixedPercentage.HasValue ? $"{baseline.Result.FixedPercentage.Value.ToString()}{StringTable.BBz()}" : StringTable.BBk();
        var str2 = baseline.Result.Rms.HasValue ? $"{baseline.Result.Rms.Value.ToString()}{StringTable.Cxk()}" : StringTable.BBk();
        return $"{StringTable.EAH()}{baseline.FromStationName}{StringTable.BBk()}{baseline.ToStationName}{StringTable.bDQ()}{baseline.Result.SolutionStatus}{StringTable.EAh()}{str1}{StringTable.EAI()}{str2}{StringTable.bIZ()}{defaultPath1}{StringTable.iR()}{defaultPath}{StringTable.iR()}{defaultPath2}{StringTable.aRH()}";
    }

    /// <summary>
    /// Raises PropertyChanged for a fixed list of property names taken from StringTable so bindings
    /// re-read those properties, then refreshes the summary properties. The three commands are
    /// asked to re-evaluate CanExecute afterwards; a command that is not an AsyncRelayCommand is
    /// skipped by the as-cast without error.
    /// </summary>
    private void RefreshLocalizedText()
    {
        OnPropertyChanged(StringTable.dYK());
        OnPropertyChanged(StringTable.acT());
        OnPropertyChanged(StringTable.act());
        OnPropertyChanged(StringTable.acw());
        OnPropertyChanged(StringTable.aDf());
        OnPropertyChanged(StringTable.dvt());
        OnPropertyChanged(StringTable.aDG());
        OnPropertyChanged(StringTable.aDg());
        OnPropertyChanged(StringTable.aDH());
        OnPropertyChanged(StringTable.acY());
        OnPropertyChanged(StringTable.dvU());
        OnPropertyChanged(StringTable.acZ());
        OnPropertyChanged(StringTable.aDA());
        OnPropertyChanged(StringTable.aDB());
        OnPropertyChanged(StringTable.aDc());
        OnPropertyChanged(StringTable.aDd());
        OnPropertyChanged(StringTable.aDE());
        OnPropertyChanged(StringTable.aDe());
        OnPropertyChanged(StringTable.acM());
        OnPropertyChanged(StringTable.acN());
        OnPropertyChanged(StringTable.acO());
        OnPropertyChanged(StringTable.acP());
        OnPropertyChanged(StringTable.aDi());
        OnPropertyChanged(StringTable.aDj());
        OnPropertyChanged(StringTable.aDk());
        OnPropertyChanged(StringTable.aDL());
        OnPropertyChanged(StringTable.aDl());
        OnPropertyChanged(StringTable.aDm());
        OnPropertyChanged(StringTable.aDn());
        OnPropertyChanged(StringTable.aDO());
        OnPropertyChanged(StringTable.acQ());
        OnPropertyChanged(StringTable.EAi());
        OnPropertyChanged(StringTable.EAJ());
        OnPropertyChanged(StringTable.acR());
        OnPropertyChanged(StringTable.aCA());
        OnPropertyChanged(StringTable.aCc());
        OnPropertyChanged(StringTable.aCg());
        OnPropertyChanged(StringTable.aDR());
        RaiseSummaryPropertiesChanged();
        (this.ProcessStaticBaselineCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (this.OpenRtklibOutputCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (this.OpenGeneratedConfigCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Shows a table default when no report path is recorded; otherwise shows the report's file
    /// name joined to the PDF report's file name. Path.GetFileName returns null for a null PDF path
    /// and string concatenation treats null as empty, so a missing PDF leaves only the separator
    /// after the first name. Download-related properties are notified after the status text is set.
    /// </summary>
    private void UpdateReportStatus()
    {
        ReportStatusText = string.IsNullOrWhiteSpace(Project.LastReportPath)
            ? StringTable.dVH()
            : Path.GetFileName(Project.LastReportPath) + StringTable.bnH() + Path.GetFileName(Project.LastPdfReportPath);
        NotifyDownloadProperties();
    }

    /// <summary>
    /// Builds a multi-line status report in which rnx2rtkp and convbin are checked with File.Exists
    /// at the time of the call, while rtkrcv and str2str use the flags already stored on the
    /// installation. Each version string is appended whether or not its executable exists.
    /// Installation messages follow one per line, and the final Trim drops the trailing newline
    /// left by AppendLine.
    /// </summary>
    private static string BuildToolReport(RtklibInstallation installation)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendLine($"{StringTable.CNY()}{installation.Status}");
        stringBuilder.AppendLine($"{StringTable.EAj()}{installation.RtklibRoot}");
        stringBuilder.AppendLine($"{StringTable.EAK()}{(File.Exists(installation.Rnx2RtkpPath) ? StringTable.EAk() : StringTable.bUn())}{StringTable.bDQ()}{installation.Rnx2RtkpVersion}");
        stringBuilder.AppendLine($"{StringTable.EAL()}{(File.Exists(installation.ConvbinPath) ? StringTable.EAk() : StringTable.bUn())}{StringTable.bDQ()}{installation.ConvbinVersion}");
        stringBuilder.AppendLine($"{StringTable.EAl()}{(installation.RtkrcvExists ? StringTable.EAk() : StringTable.EAM())}");
        stringBuilder.AppendLine($"{StringTable.EAm()}{(installation.Str2strExists ? StringTable.EAk() : StringTable.EAM())}");
        stringBuilder.AppendLine($"{StringTable.EAN()}{(installation.PackageFilesReady ? StringTable.EAn() : StringTable.cqT())}");
        foreach (var line in installation.Messages)
        {
            stringBuilder.AppendLine(line);
        }

        return stringBuilder.ToString().Trim();
    }

    /// <summary>
    /// Lower-cases the extension, including its dot, so comparisons ignore case, then tests the
    /// observation set before the navigation set. Anything else, including a name with no
    /// extension, gets the fallback kind. For example "SITE1230.21O" yields ".21o", which
    /// IsRinexObservationExtension accepts.
    /// </summary>
    private static string ClassifyFileKind(string str)
    {
        var extension = Path.GetExtension(str).ToLowerInvariant();
        if (extension == StringTable.cvI() || extension == StringTable.cXS() || extension == StringTable.dmb() || IsRinexObservationExtension(extension))
        {
            return StringTable.aBo();
        }

        if (extension == StringTable.cvi() || extension == StringTable.cXT() || extension == StringTable.cXt() || extension == StringTable.dmC()
            || extension == StringTable.DBw() || extension == StringTable.DBX() || extension == StringTable.DBx() || extension == StringTable.EAO()
            || IsRinexNavigationExtension(extension))
        {
            return StringTable.acn();
        }

        return StringTable.EAo();
    }

    /// <summary>
    /// Maps a lower-cased extension to a description through guarded switch arms tested top to
    /// bottom. Several extensions share a description, and any unlisted extension gets the same
    /// text as the extensions ClassifyFileKind tests first.
    /// </summary>
    private static string DescribeFileExtension(string str)
    {
        var extension = Path.GetExtension(str).ToLowerInvariant();
        return extension switch
        {
            _ when extension == StringTable.dmD() => StringTable.EAp(),
            _ when extension == StringTable.dmd() => StringTable.EAQ(),
            _ when extension == StringTable.dmE() => StringTable.EAq(),
            _ when extension == StringTable.dme() => StringTable.EAR(),
            _ when extension == StringTable.dmF() => StringTable.EAr(),
            _ when extension == StringTable.dmG() => StringTable.EAS(),
            _ when extension == StringTable.cXS() => StringTable.cvh(),
            _ when extension == StringTable.cXT() => StringTable.EAs(),
            _ when extension == StringTable.cXt() => StringTable.EAT(),
            _ when extension == StringTable.dmb() => StringTable.cvh(),
            _ when extension == StringTable.dmf() => StringTable.EAS(),
            _ when extension == StringTable.dmc() => StringTable.EAP(),
            _ when extension == StringTable.cvI() => StringTable.cvh(),
            _ => StringTable.cvh(),
        };
    }

    /// <summary>
    /// Expects the extension with its leading dot, so ".21o" has length 4, digits at positions 1
    /// and 2, and 'o' last; position 0 is not checked. Callers lower-case the extension first, so
    /// an upper-case 'O' only matches after that step.
    /// </summary>
    private static bool IsRinexObservationExtension(string str)
    {
        return str.Length == 4 && char.IsDigit(str[1]) && char.IsDigit(str[2]) && str[3] == 'o';
    }

    /// <summary>
    /// Applies the same shape test as the observation check but accepts any of seven final letters,
    /// so ".23n" and ".23g" match while ".23o" and ".2an" do not.
    /// </summary>
    private static bool IsRinexNavigationExtension(string str)
    {
        if (str.Length != 4 || !char.IsDigit(str[1]) || !char.IsDigit(str[2]))
        {
            return false;
        }

        return str[3] is 'c' or 'g' or 'h' or 'l' or 'n' or 'p' or 'q';
    }

    /// <summary>
    /// Replaces every character that Path.GetInvalidFileNameChars reports for the running platform
    /// with '_', so "a/b:c" becomes "a_b_c" on Windows. An empty or all-whitespace result is
    /// replaced by a table default so an empty name is not returned.
    /// </summary>
    private static string SanitizeFileName(string str)
    {
        foreach (var invalidFileNameChar in Path.GetInvalidFileNameChars())
        {
            str = str.Replace(invalidFileNameChar, '_');
        }

        return string.IsNullOrWhiteSpace(str) ? StringTable.cwr() : str;
    }

    /// <summary>
    /// Returns the first candidate that exists as either a file or a directory. When none exists it
    /// falls back to the path under the application folder. Because Path.Combine returns its second
    /// argument when that is rooted, a missing rooted path comes back unchanged, and an empty input
    /// yields the application folder itself.
    /// </summary>
    private static string ResolveExistingPath(string str)
    {
        foreach (var fileName in EnumerateCandidatePaths(str))
        {
            if (File.Exists(fileName) || Directory.Exists(fileName))
            {
                return fileName;
            }
        }

        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, str));
    }

    /// <summary>
    /// A rooted path is tried as given; a relative one under the application folder first and
    /// then under the current directory.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidatePaths(string str)
    {
        if (string.IsNullOrWhiteSpace(str))
        {
            yield break;
        }

        if (Path.IsPathRooted(str))
        {
            yield return str;
            yield break;
        }

        // Because this is a lazy iterator, the current-directory candidate is only built when the
        // application-folder candidate did not exist.
        yield return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, str));
        yield return Path.GetFullPath(str);
    }

    /// <summary>
    /// Prefers the project's own output folder, then the processing settings' folder, and appends a
    /// fixed subfolder name. With neither set, it nests the same subfolder under a fixed folder in
    /// the system temp path. The folder is only computed here, not created.
    /// </summary>
    private string ResolveReportFolder()
    {
        var str = !string.IsNullOrWhiteSpace(Project.OutputFolder) ? Project.OutputFolder : Project.ProcessingSettings.OutputFolder;
        return !string.IsNullOrWhiteSpace(str) ? Path.Combine(str, StringTable.EAt()) : Path.Combine(Path.GetTempPath(), StringTable.aqg(), StringTable.EAt());
    }

    /// <summary>
    /// ProfileId is compared ordinally and ignoring case, so a null active id simply yields false.
    /// </summary>
    private bool IsActiveProcessingProfile(GnssProcessingProfile gnssProcessingProfile)
    {
        return gnssProcessingProfile.ProfileId.Equals(Project.ActiveProcessingProfileId, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsDifferentFromLastFolder(string str)
    {
        // A null selectedTraverseControlA never equals a string, so every folder then counts as different.
        // Letter case is ignored.
        return !str.Equals(selectedTraverseControlA, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same ordinal, case-insensitive match as the profile check, against the project's
    /// CRS id.
    /// </summary>
    private bool MatchesCoordinateCrs(GnssCrsOption gnssCrsOption)
    {
        return gnssCrsOption.Id.Equals(Project.CoordinateMetadata.CrsId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A step is active when its tab index equals the selected workflow index; no range check is
    /// done, so an out-of-range selection matches no step.
    /// </summary>
    private bool IsActiveTab(GnssWorkspaceStepViewModel gnssWorkspaceStepViewModel)
    {
        return gnssWorkspaceStepViewModel.TabIndex == SelectedWorkflowIndex;
    }

    private bool MatchesWorkflowType(GnssWorkflowOption gnssWorkflowOption)
    {
        return gnssWorkflowOption.WorkflowType == Project.WorkflowType;
    }

    /// <summary>
    /// A file counts only when Use is set, when it is the selected file by reference or nothing is
    /// selected, and when its FileKind equals, ignoring case, the fallback kind that
    /// ClassifyFileKind returns for unrecognised extensions. The nullable flag is null when another
    /// file is selected, and GetValueOrDefault turns that null into false.
    /// </summary>
    private bool IsActiveImportFile(GnssImportFile gnssImportFile)
    {
        if (gnssImportFile.Use)
        {
            var selectedImportFile = SelectedImportFile;
            bool? flag;
            if (object.ReferenceEquals(gnssImportFile, selectedImportFile))
            {
                flag = true;
            }
            else
            {
                var selectedImportFile2 = SelectedImportFile;
                flag = selectedImportFile2 is null ? true : null;
            }
            return flag.GetValueOrDefault() && gnssImportFile.FileKind.Equals(StringTable.EAo(), StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Delegates to IsSameBaseline, unlike IsSelectedBaseline, which needs the very same instance.
    /// </summary>
    private bool MatchesSelectedBaseline(GnssBaseline baseline)
    {
        return IsSameBaseline(baseline, SelectedBaseline);
    }

    /// <summary>
    /// Always yields two entries, From then To. An entry is null when the station name is not found
    /// or the station has no observation path, so callers must skip nulls.
    /// </summary>
    private IEnumerable<string?> GetStationRinexPaths(GnssBaseline baseline)
    {
        return [FindStationByName(baseline.FromStationName)?.RinexObservationPath, FindStationByName(baseline.ToStationName)?.RinexObservationPath];
    }

    /// <summary>
    /// Gives the same result as MatchesWorkflowType for every option.
    /// </summary>
    private bool IsProjectWorkflow(GnssWorkflowOption gnssWorkflowOption)
    {
        return gnssWorkflowOption.WorkflowType == Project.WorkflowType;
    }

    /// <summary>
    /// Both role checks defer to MatchesSolutionStatus and differ only in the table entry passed.
    /// </summary>
    private bool HasPrimaryBaselineRole(GnssBaseline gnssBaseline)
    {
        return MatchesSolutionStatus(gnssBaseline, StringTable.Wm());
    }

    private bool HasSecondaryBaselineRole(GnssBaseline gnssBaseline)
    {
        return MatchesSolutionStatus(gnssBaseline, StringTable.agl());
    }

    /// <summary>
    /// The station must be in use, be a known control point and be the From end of at least one
    /// enabled baseline, matched ignoring case; a station that only appears as a To end does not
    /// count.
    /// </summary>
    private bool IsUsedKnownControlStation(GnssStation station)
    {
        return station.Use && station.IsKnownControl && Baselines.Any(baseline => baseline.IsEnabled && string.Equals(baseline.FromStationName, station.StationName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses reference equality, so a different object with identical values is not treated as
    /// selected.
    /// </summary>
    private bool IsSelectedBaseline(GnssBaseline gnssBaseline)
    {
        GnssBaseline? selectedBaseline = SelectedBaseline;
        return object.ReferenceEquals(gnssBaseline, selectedBaseline);
    }

    /// <summary>
    /// Immutable value that groups nine observation attributes; the explicit constructor and the
    /// init-only properties write the same readonly fields, so an object initializer or
    /// with-expression can override single members. Equality covers all nine members with ordinal,
    /// case-sensitive string comparison. default(TutorialObservationIdentity) holds null strings,
    /// which the comparer-based Equals and GetHashCode accept and for which HasCalculableEcef is
    /// false.
    /// </summary>
    private readonly struct TutorialObservationIdentity : IEquatable<TutorialObservationIdentity>
    {
        /// <summary>
        /// Backing fields are shared by the constructor and the init accessors; being readonly,
        /// they can change only during construction or initialisation.
        /// </summary>
        private readonly string station;
        private readonly string marker;
        private readonly string approxXyz;
        private readonly string firstObs;
        private readonly string lastObs;
        private readonly string hash;
        private readonly string payloadHash;
        private readonly string signature;
        private readonly bool isTutorialData;

        public TutorialObservationIdentity(string station, string marker, string approxXyz, string firstObs, string lastObs, string hash, string payloadHash, string signature, bool isTutorialData)
        {
            this.station = station;
            this.marker = marker;
            this.approxXyz = approxXyz;
            this.firstObs = firstObs;
            this.lastObs = lastObs;
            this.hash = hash;
            this.payloadHash = payloadHash;
            this.signature = signature;
            this.isTutorialData = isTutorialData;
        }

        public string Station
        {
            get => station;
            init => station = value;
        }

        public string Marker
        {
            get => marker;
            init => marker = value;
        }

        public string ApproxXyz
        {
            get => approxXyz;
            init => approxXyz = value;
        }

        public string FirstObs
        {
            get => firstObs;
            init => firstObs = value;
        }

        public string LastObs
        {
            get => lastObs;
            init => lastObs = value;
        }

        public string Hash
        {
            get => hash;
            init => hash = value;
        }

        public string PayloadHash
        {
            get => payloadHash;
            init => payloadHash = value;
        }

        public string Signature
        {
            get => signature;
            init => signature = value;
        }

        public bool IsTutorialData
        {
            get => isTutorialData;
            init => isTutorialData = value;
        }

        /// <summary>
        /// True when the header gave an approximate ECEF position (FormatEcefPosition writes
        /// "unknown" when any axis is missing).
        /// </summary>
        public bool HasCalculableEcef =>
            !string.IsNullOrWhiteSpace(approxXyz) && !string.Equals(approxXyz, "unknown", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Writes two table prefixes, the fields, then '}'. AppendFields always returns true, so a
        /// space always sits before the closing brace.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(StringTable.eyF());
            stringBuilder.Append(StringTable.BYi());
            if (AppendFields(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes each member after its own table label in declaration order; null strings
        /// interpolate as empty text and the bool as True or False.
        /// </summary>
        private bool AppendFields(StringBuilder stringBuilder)
        {
            stringBuilder.Append(StringTable.bFW());
            stringBuilder.Append($"{Station}");
            stringBuilder.Append(StringTable.eyf());
            stringBuilder.Append($"{Marker}");
            stringBuilder.Append(StringTable.eyG());
            stringBuilder.Append($"{ApproxXyz}");
            stringBuilder.Append(StringTable.eyg());
            stringBuilder.Append($"{FirstObs}");
            stringBuilder.Append(StringTable.eyH());
            stringBuilder.Append($"{LastObs}");
            stringBuilder.Append(StringTable.eyh());
            stringBuilder.Append($"{Hash}");
            stringBuilder.Append(StringTable.eyI());
            stringBuilder.Append($"{PayloadHash}");
            stringBuilder.Append(StringTable.bcU());
            stringBuilder.Append($"{Signature}");
            stringBuilder.Append(StringTable.eyi());
            stringBuilder.Append($"{IsTutorialData}");
            return true;
        }

        /// <summary>
        /// Both operators defer to the typed Equals, so comparing two values does not box them.
        /// </summary>
        public static bool operator !=(TutorialObservationIdentity left, TutorialObservationIdentity right)
        {
            return !left.Equals(right);
        }

        public static bool operator ==(TutorialObservationIdentity left, TutorialObservationIdentity right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Folds the nine member hashes with the multiplier -1521134295; in the default unchecked
        /// context overflow wraps instead of throwing, and a null string contributes 0. Equal
        /// values give equal hashes because the same members and comparer are used as in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            int num = EqualityComparer<string>.Default.GetHashCode(Station) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Marker);
            num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ApproxXyz);
            num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FirstObs);
            num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(LastObs);
            num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Hash);
            num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(PayloadHash);
            num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Signature);
            return num * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(IsTutorialData);
        }

        /// <summary>
        /// Only a boxed TutorialObservationIdentity can be equal; null or any other type gives
        /// false.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is TutorialObservationIdentity && Equals((TutorialObservationIdentity)obj);
        }

        /// <summary>
        /// Compares this instance's properties with the other's backing fields, which hold the same
        /// values, stopping at the first mismatch.
        /// </summary>
        public bool Equals(TutorialObservationIdentity other)
        {
            return EqualityComparer<string>.Default.Equals(Station, other.station)
                && EqualityComparer<string>.Default.Equals(Marker, other.marker)
                && EqualityComparer<string>.Default.Equals(ApproxXyz, other.approxXyz)
                && EqualityComparer<string>.Default.Equals(FirstObs, other.firstObs)
                && EqualityComparer<string>.Default.Equals(LastObs, other.lastObs)
                && EqualityComparer<string>.Default.Equals(Hash, other.hash)
                && EqualityComparer<string>.Default.Equals(PayloadHash, other.payloadHash)
                && EqualityComparer<string>.Default.Equals(Signature, other.signature)
                && EqualityComparer<bool>.Default.Equals(IsTutorialData, other.isTutorialData);
        }

        /// <summary>
        /// Out parameters follow the constructor's order, so a deconstructed value can be passed
        /// straight back to the constructor.
        /// </summary>
        public void Deconstruct(out string station, out string marker, out string approxXyz, out string firstObs, out string lastObs, out string hash, out string payloadHash, out string signature, out bool isTutorialData)
        {
            station = Station;
            marker = Marker;
            approxXyz = ApproxXyz;
            firstObs = FirstObs;
            lastObs = LastObs;
            hash = Hash;
            payloadHash = PayloadHash;
            signature = Signature;
            isTutorialData = IsTutorialData;
        }
    }
}
