/*
 * Keeps a list of geodetic engineer profiles in one JSON file, stored as the array under
 * GeInformations. Load creates the file from bundled data the first time if it is missing, then
 * parses it. Add, Replace and Remove each read the whole list through Load, change it in memory
 * and write the whole file back through Save. Names are matched ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Alignment;
using CloudSyncDialogs;
using Collections;
using Subdivision;
using GalriNor.App.Models.Survey;

namespace App.Validation
{
    public sealed class ProfileStore
    {
        /// <summary>
        /// Case-insensitive binding accepts both "geInformations" and "GeInformations" in the file,
        /// and Save writes indented JSON.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        private const string ProfileFileName = "geinfo.json";
        private readonly string profileFilePath;

        public ProfileStore(string? path = null)
        {
            // A null, empty or whitespace path falls back to the platform default location.
            profileFilePath = string.IsNullOrWhiteSpace(path) ? GetDefaultPath() : path;
        }

        public string ProfileFilePath => profileFilePath;

        public IReadOnlyList<GeodeticEngineerProfile> Load()
        {
            // If no seed source exists, the file may still be missing, so the check below returns
            // an empty list.
            EnsureProfileFile();
            if (!File.Exists(ProfileFilePath))
            {
                return Array.Empty<GeodeticEngineerProfile>();
            }

            // Any read or parse error, such as malformed JSON, gives an empty list instead of an
            // exception.
            try
            {
                var data = JsonSerializer.Deserialize<ProfileFile>(File.ReadAllText(ProfileFilePath), SerializerOptions);
                var profiles = new List<GeodeticEngineerProfile>();
                // A file holding the JSON literal null deserializes to null, which is treated as
                // an empty list.
                profiles.AddRange((data?.GeInformations ?? new List<GeodeticEngineerProfile>()).Select(profile => profile.Clone()));
                return new ListReadOnlyWrapper<GeodeticEngineerProfile>(profiles);
            }
            catch
            {
                return Array.Empty<GeodeticEngineerProfile>();
            }
        }

        /// <summary>
        /// Overwrites the entire file with exactly the given profiles, creating the folder first if
        /// needed.
        /// </summary>
        public void Save(IEnumerable<GeodeticEngineerProfile> profiles)
        {
            var directory = Path.GetDirectoryName(ProfileFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var data = new ProfileFile
            {
                GeInformations = profiles.Select(profile => profile.Clone()).ToList()
            };
            var json = JsonSerializer.Serialize(data, SerializerOptions);
            File.WriteAllText(ProfileFilePath, json);
        }

        /// <summary>
        /// Returns false without writing when the name already exists ignoring case, so "Tan"
        /// blocks adding "TAN".
        /// </summary>
        public bool Add(GeodeticEngineerProfile profile)
        {
            GeodeticEngineerProfile newProfile = profile;
            var profiles = Load().ToList();
            if (profiles.Any(_ => _.Name.Equals(newProfile.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            profiles.Add(newProfile.Clone());
            Save(profiles);
            return true;
        }

        public bool Replace(string? name, GeodeticEngineerProfile profile)
        {
            string? targetName = name;
            GeodeticEngineerProfile replacement = profile;
            var profiles = Load().ToList();
            // Looks up the old name first, then falls back to the replacement's own name. For
            // example, Replace("Old", profile "New") with no "Old" stored overwrites an existing
            // "New".
            var index = profiles.FindIndex(_ => _.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                index = profiles.FindIndex(_ => _.Name.Equals(replacement.Name, StringComparison.OrdinalIgnoreCase));
            }

            if (index < 0)
            {
                return false;
            }

            profiles[index] = replacement.Clone();
            Save(profiles);
            return true;
        }

        /// <summary>
        /// Only the first entry whose name matches ignoring case is removed.
        /// </summary>
        public bool Remove(string name)
        {
            string? targetName = name;
            var profiles = Load().ToList();
            var match = profiles.FirstOrDefault(_ => _.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                return false;
            }

            profiles.Remove(match);
            Save(profiles);
            return true;
        }

        /// <summary>
        /// Runs only while the file is absent and never overwrites an existing one.
        /// </summary>
        private void EnsureProfileFile()
        {
            if (File.Exists(ProfileFilePath))
            {
                return;
            }

            var directory = Path.GetDirectoryName(ProfileFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (OperatingSystem.IsAndroid())
            {
                // On Android, bundled text is written straight to the target. Blank text falls
                // through to the copy path below.
                var content = SurveyTextLoader.ReadFallback(ProfileFileName);
                if (!string.IsNullOrWhiteSpace(content))
                {
                    File.WriteAllText(ProfileFilePath, content);
                    return;
                }
            }

            // The returned value is used as the source file path for the copy.
            var sourcePath = SurveyTextLoader.ReadTextOrNull(ProfileFileName);
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return;
            }

            // With overwrite false, this throws if the target appeared after the existence check.
            File.Copy(sourcePath, ProfileFilePath, overwrite: false);
        }

        private static string GetDefaultPath()
        {
            // Android keeps the file under the app data folder in Survey/Resources/Data. Other
            // platforms use the shared user-data location.
            if (OperatingSystem.IsAndroid())
            {
                return Path.Combine(
                    new DataFolderLocator().GetPath(),
                    "Survey",
                    "Resources",
                    "Data",
                    "geinfo.json");
            }

            return SupportFileLocator.Shared.CreateUserDataPath(ProfileFileName);
        }

        /// <summary>
        /// Root JSON shape, with the profile list under one property.
        /// </summary>
        private sealed class ProfileFile
        {
            public List<GeodeticEngineerProfile> GeInformations { get; set; } = new();
        }
    }
}
