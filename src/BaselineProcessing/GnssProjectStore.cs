/*
 * Stores a GNSS network project as a JSON node under the "GnssNetwork" key of a CAD sidecar's
 * SeltaNoData dictionary, and reads it back. Loading turns the stored value into a node,
 * deserializes it, then makes relative file paths absolute against the project file's folder.
 * Saving stamps the modification time, clones the project through a JSON round trip and makes
 * paths under that folder relative in the clone only, so the caller's instance keeps absolute
 * paths. Both directions share one set of serializer options, so stored property names match on
 * the way back in.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

public sealed class GnssProjectStore
{
	/// <summary>
	/// Key under which the project lives in SeltaNoData; LoadProject and SaveProject use the same
	/// literal text.
	/// </summary>
	public const string NetworkDataKey = "GnssNetwork";

	/// <summary>
	/// CamelCase naming must stay the same for saving and loading, or names written earlier would
	/// no longer match GnssProject properties on read.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true
	};

	public GnssProject LoadProject(CadNodSidecarData caddData, string projectName, string? projectFilePath = null)
	{
		// A missing key or a null value gives a fresh project with only a name and file path;
		// there are no stored paths to resolve.
		if (!caddData.SeltaNoData.TryGetValue("GnssNetwork", out var value) || value == null)
		{
			GnssProject gnssProject = new GnssProject
			{
				ProjectName = (string.IsNullOrWhiteSpace(projectName) ? "GNSS Network Project" : projectName)
			};
			ApplyProjectFilePath(gnssProject, projectFilePath);
			return gnssProject;
		}
		try
		{
			// The value may be a JsonNode, which is used as is, or a JsonElement, which is
			// re-parsed from its raw text. Any other object is first serialized to a node with the
			// shared options.
			JsonNode? jsonNode = (!(value is JsonNode jsonNode2)) ? ((value is JsonElement element) ? JsonNode.Parse(element.GetRawText()) : JsonSerializer.SerializeToNode(value, JsonOptions)) : jsonNode2;
			JsonNode? nodeValue = jsonNode;
			GnssProject? gnssProject2 = ((jsonNode != null) ? nodeValue.Deserialize<GnssProject>(JsonOptions) : null);
			// A stored JSON null deserializes to null, so a named empty project stands in for it.
			if (gnssProject2 == null)
			{
				gnssProject2 = new GnssProject();
				gnssProject2.ProjectName = (string.IsNullOrWhiteSpace(projectName) ? "GNSS Network Project" : projectName);
			}
			// ResolveRelativePaths uses the projectFilePath argument, not any ProjectFilePath
			// already stored in the project, so loading without a path leaves stored relative
			// paths relative.
			ApplyProjectFilePath(gnssProject2, projectFilePath);
			ResolveRelativePaths(gnssProject2, projectFilePath);
			return gnssProject2;
		}
		catch (Exception ex)
		{
			// Any failure in conversion, deserialization or path handling reaches callers as a
			// single InvalidDataException, with the cause kept as the inner exception.
			throw new InvalidDataException("The stored GNSS network data could not be read.", ex);
		}
	}

	/// <summary>
	/// The caller's project is changed in place (file path, layers, ModifiedAt) before the copy is
	/// taken; only the copy's paths are made relative.
	/// </summary>
	public void SaveProject(CadNodSidecarData caddData, GnssProject project, string? projectFilePath = null)
	{
		ApplyProjectFilePath(project, projectFilePath);
		if (LayerNames.HasProjectFolder(project))
		{
			LayerNames.Ensure(project);
		}
		project.ModifiedAt = DateTimeOffset.UtcNow;
		// Relativizing works on this copy, so the live project keeps its absolute paths after
		// saving.
		GnssProject gnssProject = CloneProject(project);
		RelativizePaths(gnssProject, projectFilePath);
		caddData.SeltaNoData["GnssNetwork"] = JsonSerializer.SerializeToNode(gnssProject, JsonOptions);
	}

	/// <summary>
	/// A blank path leaves any existing ProjectFilePath as it is; otherwise the path is expanded
	/// against the current directory.
	/// </summary>
	private static void ApplyProjectFilePath(GnssProject project, string? projectFilePath)
	{
		if (!string.IsNullOrWhiteSpace(projectFilePath))
		{
			project.ProjectFilePath = Path.GetFullPath(projectFilePath);
		}
	}

	/// <summary>
	/// Deep copy by serializing and deserializing with the shared options. A null result falls back
	/// to an empty project that keeps only the name.
	/// </summary>
	private static GnssProject CloneProject(GnssProject project)
	{
		string json = JsonSerializer.Serialize(project, JsonOptions);
		GnssProject? gnssProject = JsonSerializer.Deserialize<GnssProject>(json, JsonOptions);
		if (gnssProject == null)
		{
			gnssProject = new GnssProject();
			gnssProject.ProjectName = project.ProjectName;
		}
		return gnssProject;
	}

	/// <summary>
	/// Inverse of RelativizePaths over the same list of path fields. A field added to only one of
	/// the two would be saved in one form and loaded back in the other.
	/// </summary>
	private static void ResolveRelativePaths(GnssProject project, string? projectFilePath)
	{
		string? rootFolder = GetProjectFolder(projectFilePath);
		if (rootFolder == null)
		{
			return;
		}
		foreach (GnssStation station in project.Stations)
		{
			station.RinexObservationPath = ToAbsolutePath(station.RinexObservationPath, rootFolder);
		}
		foreach (GnssRinexFile rinexFile in project.RinexFiles)
		{
			rinexFile.FilePath = ToAbsolutePath(rinexFile.FilePath, rootFolder);
		}
		foreach (GnssImportFile importFile in project.ImportFiles)
		{
			importFile.SourcePath = ToAbsolutePath(importFile.SourcePath, rootFolder);
			importFile.OutputObservationPath = ToAbsolutePath(importFile.OutputObservationPath, rootFolder);
			importFile.OutputNavigationPath = ToAbsolutePath(importFile.OutputNavigationPath, rootFolder);
			// Path lists are replaced with newly built lists rather than edited in place.
			importFile.GeneratedFiles = importFile.GeneratedFiles.Select((string path) => ToAbsolutePath(path, rootFolder)).ToList();
		}
		foreach (GnssDownloadedFile downloadedFile in project.DownloadedFiles)
		{
			downloadedFile.FilePath = ToAbsolutePath(downloadedFile.FilePath, rootFolder);
		}
		project.NavigationFilePaths = project.NavigationFilePaths.Select((string path) => ToAbsolutePath(path, rootFolder)).ToList();
		foreach (GnssProcessingProfile processingProfile in project.ProcessingProfiles)
		{
			processingProfile.ProductFilePaths = processingProfile.ProductFilePaths.Select((string path) => ToAbsolutePath(path, rootFolder)).ToList();
		}
		project.OutputFolder = ToAbsolutePath(project.OutputFolder, rootFolder);
		project.ProcessingSettings.OutputFolder = ToAbsolutePath(project.ProcessingSettings.OutputFolder, rootFolder);
		project.CorsDownloadSettings.OutputFolder = ToAbsolutePath(project.CorsDownloadSettings.OutputFolder, rootFolder);
		project.LastReportPath = ToAbsolutePath(project.LastReportPath, rootFolder);
		project.LastTextReportPath = ToAbsolutePath(project.LastTextReportPath, rootFolder);
		project.LastPdfReportPath = ToAbsolutePath(project.LastPdfReportPath, rootFolder);
		project.LastBaselineCsvPath = ToAbsolutePath(project.LastBaselineCsvPath, rootFolder);
		project.LastAdjustmentJsonPath = ToAbsolutePath(project.LastAdjustmentJsonPath, rootFolder);
		project.LastNetworkPlotPngPath = ToAbsolutePath(project.LastNetworkPlotPngPath, rootFolder);
		project.LastNetworkPlotPdfPath = ToAbsolutePath(project.LastNetworkPlotPdfPath, rootFolder);
		project.LastBaselineMapPngPath = ToAbsolutePath(project.LastBaselineMapPngPath, rootFolder);
		project.LastBaselineMapPdfPath = ToAbsolutePath(project.LastBaselineMapPdfPath, rootFolder);
		project.LastErrorEllipsePngPath = ToAbsolutePath(project.LastErrorEllipsePngPath, rootFolder);
		project.LastErrorEllipsePdfPath = ToAbsolutePath(project.LastErrorEllipsePdfPath, rootFolder);
		project.LastControlJsonPath = ToAbsolutePath(project.LastControlJsonPath, rootFolder);
	}

	private static void RelativizePaths(GnssProject project, string? projectFilePath)
	{
		string? rootFolder = GetProjectFolder(projectFilePath);
		if (rootFolder == null)
		{
			return;
		}
		foreach (GnssStation station in project.Stations)
		{
			station.RinexObservationPath = ToRelativePath(station.RinexObservationPath, rootFolder);
		}
		foreach (GnssRinexFile rinexFile in project.RinexFiles)
		{
			rinexFile.FilePath = ToRelativePath(rinexFile.FilePath, rootFolder);
		}
		foreach (GnssImportFile importFile in project.ImportFiles)
		{
			importFile.SourcePath = ToRelativePath(importFile.SourcePath, rootFolder);
			importFile.OutputObservationPath = ToRelativePath(importFile.OutputObservationPath, rootFolder);
			importFile.OutputNavigationPath = ToRelativePath(importFile.OutputNavigationPath, rootFolder);
			importFile.GeneratedFiles = importFile.GeneratedFiles.Select((string path) => ToRelativePath(path, rootFolder)).ToList();
		}
		foreach (GnssDownloadedFile downloadedFile in project.DownloadedFiles)
		{
			downloadedFile.FilePath = ToRelativePath(downloadedFile.FilePath, rootFolder);
		}
		project.NavigationFilePaths = project.NavigationFilePaths.Select((string path) => ToRelativePath(path, rootFolder)).ToList();
		foreach (GnssProcessingProfile processingProfile in project.ProcessingProfiles)
		{
			processingProfile.ProductFilePaths = processingProfile.ProductFilePaths.Select((string path) => ToRelativePath(path, rootFolder)).ToList();
		}
		project.OutputFolder = ToRelativePath(project.OutputFolder, rootFolder);
		project.ProcessingSettings.OutputFolder = ToRelativePath(project.ProcessingSettings.OutputFolder, rootFolder);
		project.CorsDownloadSettings.OutputFolder = ToRelativePath(project.CorsDownloadSettings.OutputFolder, rootFolder);
		project.LastReportPath = ToRelativePath(project.LastReportPath, rootFolder);
		project.LastTextReportPath = ToRelativePath(project.LastTextReportPath, rootFolder);
		project.LastPdfReportPath = ToRelativePath(project.LastPdfReportPath, rootFolder);
		project.LastBaselineCsvPath = ToRelativePath(project.LastBaselineCsvPath, rootFolder);
		project.LastAdjustmentJsonPath = ToRelativePath(project.LastAdjustmentJsonPath, rootFolder);
		project.LastNetworkPlotPngPath = ToRelativePath(project.LastNetworkPlotPngPath, rootFolder);
		project.LastNetworkPlotPdfPath = ToRelativePath(project.LastNetworkPlotPdfPath, rootFolder);
		project.LastBaselineMapPngPath = ToRelativePath(project.LastBaselineMapPngPath, rootFolder);
		project.LastBaselineMapPdfPath = ToRelativePath(project.LastBaselineMapPdfPath, rootFolder);
		project.LastErrorEllipsePngPath = ToRelativePath(project.LastErrorEllipsePngPath, rootFolder);
		project.LastErrorEllipsePdfPath = ToRelativePath(project.LastErrorEllipsePdfPath, rootFolder);
		project.LastControlJsonPath = ToRelativePath(project.LastControlJsonPath, rootFolder);
	}

	/// <summary>
	/// For example, "C:\Jobs\net.gnss" gives "C:\Jobs". A blank input gives null, and so does a
	/// bare drive root, since GetDirectoryName returns null for a root; callers then skip path
	/// conversion.
	/// </summary>
	private static string? GetProjectFolder(string? projectFilePath)
	{
		if (!string.IsNullOrWhiteSpace(projectFilePath))
		{
			return Path.GetDirectoryName(Path.GetFullPath(projectFilePath));
		}
		return null;
	}

	/// <summary>
	/// Blank and rooted paths pass through unchanged. With root "C:\Jobs", "raw\base.obs" becomes
	/// "C:\Jobs\raw\base.obs"; GetFullPath also collapses any ".." segments.
	/// </summary>
	private static string? ToAbsolutePath(string? path, string rootFolder)
	{
		if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
		{
			return path;
		}
		return Path.GetFullPath(Path.Combine(rootFolder, path));
	}

	/// <summary>
	/// Blank and already relative paths pass through unchanged, so calling this on stored data is
	/// harmless.
	/// </summary>
	private static string? ToRelativePath(string? path, string rootFolder)
	{
		if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
		{
			return path;
		}
		// With root "C:\Jobs", "C:\Jobs\raw\base.obs" gives "raw\base.obs", while "C:\Other\x.obs"
		// gives "..\Other\x.obs". A path on another drive comes back still rooted.
		string text = Path.GetRelativePath(rootFolder, path);
		// Results that climb out of the project folder are rejected and the absolute path is kept.
		// Only files inside the folder are stored relative, so they still resolve when the project
		// folder is moved.
		if (!text.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
		{
			return text;
		}
		return path;
	}
}
