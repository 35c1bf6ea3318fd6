/*
 * Finds the newest KML or KMZ file near a CAD document and opens it, returns its file URI, or
 * starts QGIS from a JSON settings file. ResolveLatestKmzPath collects candidates from the
 * preferred output's folder and the document's folder, then picks the one written most recently.
 * OpenMap launches Google Earth Pro when one of its Windows install paths exists, and otherwise
 * hands the file to the shell's default application. OpenQgis reads the settings file, falling
 * back to built-in defaults, and writes it back when QGIS is missing so the user has a file to
 * edit. Every outcome, including caught launch exceptions, comes back as an
 * ExternalMapLaunchResult rather than being thrown.
 */
using System.Diagnostics;
using System.Text.Json;
using Alignment;
using GalriNor.App.Services.Survey.Kml;

namespace TiePoints
{
    public sealed class LayerStateService
    {
        private const string ConfigurationFileName = "QGISConfig.json";

        public ExternalMapLaunchResult OpenMap(GalriNor.App.CAD.Services.CadOpenDocument document, string? preferredOutputPath)
        {
            var kmzPath = ResolveLatestKmzPath(document, preferredOutputPath);
            if (string.IsNullOrWhiteSpace(kmzPath))
            {
                return ExternalMapLaunchResult.FromFailure("No KMZ export was found. Export a KMZ first, then open it in Google Earth.");
            }

            // The Android check comes after the lookup, so a missing export is reported first even
            // on Android.
            if (OperatingSystem.IsAndroid())
            {
                return ExternalMapLaunchResult.FromFailure("Google Earth desktop launch is not available on Android. Export then share the KMZ to the Google Earth app instead.");
            }

            try
            {
                var earthPath = ResolveGoogleEarthExecutable();
                if (!string.IsNullOrWhiteSpace(earthPath) && File.Exists(earthPath))
                {
                    // The path is wrapped in quotes so that a path with spaces reaches the
                    // executable as one argument; UseShellExecute false starts the exe directly.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = earthPath,
                        Arguments = "\"" + kmzPath + "\"",
                        UseShellExecute = false
                    });
                    return ExternalMapLaunchResult.FromSuccess("Opened in Google Earth: " + kmzPath);
                }

                // This fallback is used off Windows and when no Google Earth install is found;
                // shell execution opens the file with whatever program is associated with .kml or
                // .kmz.
                Process.Start(new ProcessStartInfo
                {
                    FileName = kmzPath,
                    UseShellExecute = true
                });
                return ExternalMapLaunchResult.FromSuccess("Opened KMZ with the default application: " + kmzPath);
            }
            catch (Exception ex)
            {
                return ExternalMapLaunchResult.FromFailure("Could not open the KMZ export. " + ex.Message);
            }
        }

        /// <summary>
        /// The link is the file URI of the latest KMZ export; the caller puts it on the clipboard.
        /// </summary>
        public ExternalMapLaunchResult CopyShareableLink(GalriNor.App.CAD.Services.CadOpenDocument document, string? preferredOutputPath)
        {
            var kmzPath = ResolveLatestKmzPath(document, preferredOutputPath);
            if (string.IsNullOrWhiteSpace(kmzPath))
            {
                return ExternalMapLaunchResult.FromFailure("No KMZ export was found. Export a KMZ first, then copy its link.");
            }

            return ExternalMapLaunchResult.FromSuccess(new Uri(kmzPath).AbsoluteUri);
        }

        public ExternalMapLaunchResult OpenQgis()
        {
            var configuration = GetOrCreateConfiguration();
            if (!File.Exists(configuration.QgisPath))
            {
                var path = GetConfigurationPath();
                // Saving here creates the settings file with default values when none existed, so
                // the path in the message points at a real file.
                SaveConfiguration(configuration);
                return ExternalMapLaunchResult.FromFailure("QGIS was not found. Edit " + path + " and set QgisPath.");
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = configuration.QgisPath,
                    UseShellExecute = false
                });
                return ExternalMapLaunchResult.FromSuccess("Opened QGIS at " + configuration.QgisPath);
            }
            catch (Exception ex)
            {
                return ExternalMapLaunchResult.FromFailure("Could not open QGIS. " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when no candidate exists. The preferred file gets no priority of its own:
        /// it competes with its neighbours purely by last write time.
        /// </summary>
        private static string? ResolveLatestKmzPath(GalriNor.App.CAD.Services.CadOpenDocument document, string? preferredOutputPath)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(preferredOutputPath))
            {
                // The preferred file is added only if it exists and has a .kml or .kmz extension,
                // but its folder is scanned either way.
                var preferred = Path.GetFullPath(preferredOutputPath);
                if (File.Exists(preferred) && IsSupportedCadOrSurveyMapPath(preferred))
                {
                    candidates.Add(preferred);
                }

                var preferredDir = Path.GetDirectoryName(preferred);
                AddMapFiles(candidates, preferredDir);
            }

            // FilePath wins; BridgeSourceFilePath is used only when FilePath is blank.
            var documentPath = string.IsNullOrWhiteSpace(document.FilePath) ? document.BridgeSourceFilePath : document.FilePath;
            AddMapFiles(candidates, string.IsNullOrWhiteSpace(documentPath) ? null : Path.GetDirectoryName(documentPath));

            // Distinct removes the second copy that appears when the preferred file is also found
            // by the folder scan; the comparison ignores case, so two spellings of one Windows
            // path count once.
            return candidates
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }

        private static void AddMapFiles(List<string> candidates, string? directory)
        {
            // Blank or missing folders add nothing instead of throwing.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return;
            }

            // Only the folder itself is searched, not its subfolders.
            candidates.AddRange(Directory.EnumerateFiles(directory, "*.kml"));
            candidates.AddRange(Directory.EnumerateFiles(directory, "*.kmz"));
        }

        private static bool IsSupportedCadOrSurveyMapPath(string path)
        {
            var extension = Path.GetExtension(path);
            return extension.Equals(".kml", StringComparison.OrdinalIgnoreCase)
                   || extension.Equals(".kmz", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null off Windows, which sends OpenMap to the shell fallback. The three install
        /// locations are tried in order, and the first that exists wins.
        /// </summary>
        private static string? ResolveGoogleEarthExecutable()
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            return new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Google Earth Pro", "client", "googleearth.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Google Earth Pro", "client", "googleearth.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Google Earth Pro", "client", "googleearth.exe")
            }.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// A missing file, unreadable or invalid JSON, or a literal null document all end in the
        /// defaults; nothing is written to disk here. Property names match regardless of case.
        /// </summary>
        private static QgisSettings GetOrCreateConfiguration()
        {
            var path = GetConfigurationPath();
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var existing = JsonSerializer.Deserialize<QgisSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (existing is not null)
                    {
                        return existing;
                    }
                }
            }
            catch
            {
            }

            return CreateDefaultConfiguration();
        }

        private static void SaveConfiguration(QgisSettings configuration)
        {
            var path = GetConfigurationPath();
            // Creates the settings folder on first save so WriteAllText does not fail on a fresh
            // profile.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(configuration, new JsonSerializerOptions { WriteIndented = true }));
        }

        private static QgisSettings CreateDefaultConfiguration()
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var qgisPath = OperatingSystem.IsWindows()
                ? Path.Combine(programFiles, "QGIS 4.0.2", "bin", "qgis-ltr-bin.exe")
                : "/opt/QGIS 3.40 LTR/bin/qgis";

            // The alternate path under the system drive's Program Files replaces the first one
            // only when the first is missing and the alternate exists; otherwise the first is kept
            // even if absent, and OpenQgis reports it as not found.
            if (OperatingSystem.IsWindows())
            {
                var alternateQgisPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Program Files\\QGIS 4.0.2", "bin", "qgis-ltr-bin.exe");
                if (!File.Exists(qgisPath) && File.Exists(alternateQgisPath))
                {
                    qgisPath = alternateQgisPath;
                }
            }

            return new QgisSettings
            {
                QgisPath = qgisPath,
                PythonScriptsPath = Path.Combine(SupportFileLocator.Shared.UserDataRoot, "Scripts")
            };
        }

        private static string GetConfigurationPath()
        {
            return SupportFileLocator.Shared.ResolveLocalFile(ConfigurationFileName, false);
        }

        private sealed class QgisSettings
        {
            /// <summary>
            /// The empty-string defaults cover properties absent from the JSON; File.Exists returns
            /// false for an empty path, so OpenQgis treats it as QGIS not found.
            /// </summary>
            public string QgisPath { get; set; } = string.Empty;

            public string PythonScriptsPath { get; set; } = string.Empty;
        }
    }
}

namespace GalriNor.App.Services.Survey.Kml
{
    /// <summary>
    /// Message is user-facing text on failure; on success it is either a status line or, for
    /// CopyShareableLink, the file URI.
    /// </summary>
    public sealed record ExternalMapLaunchResult(bool Success, string Message)
    {
        public static ExternalMapLaunchResult FromSuccess(string message) => new(true, message);

        public static ExternalMapLaunchResult FromFailure(string message) => new(false, message);
    }
}
