/*
 * Inspects a tools directory and reports whether the processing executables and package files are
 * usable. CheckAsync resolves the root, records the expected paths and which files exist, then
 * runs a fixed chain of checks. Each failing check sets Status and returns at once: platform
 * naming, rnx2rtkp existence, convbin existence, placeholder content, and finally a version probe
 * that runs each binary with "-t". Passed needs a Solid status and the four package files.
 * Messages collects the diagnostics gathered along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BaselineProcessing;

public sealed class RtklibInstallation
{
	public LineStyle Status { get; set; }
	public string RtklibRoot { set; get; } = string.Empty;
	public string Rnx2RtkpPath { set; get; } = string.Empty;
	public string ConvbinPath { set; get; } = string.Empty;
	public string RtkrcvPath { set; get; } = string.Empty;
	public string Str2strPath { set; get; } = string.Empty;
	public string Rnx2RtkpVersion { set; get; } = string.Empty;
	public string ConvbinVersion { set; get; } = string.Empty;
	public bool StaticConfigExists { set; get; }
	public bool StaticNetworkConfigExists { set; get; }
	public bool LicenseExists { set; get; }
	public bool ReadmeExists { set; get; }
	public bool RtkrcvExists { set; get; }
	public bool Str2strExists { set; get; }
	/// <summary>
	/// Messages accumulate across steps. The platform branch deduplicates its messages, while probe
	/// messages are appended as they come.
	/// </summary>
	public List<string> Messages { get; } = new();
	/// <summary>
	/// This ignores Status and does not depend on the rtkrcv and str2str flags.
	/// </summary>
	public bool PackageFilesReady =>
		StaticConfigExists &&
		StaticNetworkConfigExists &&
		LicenseExists &&
		ReadmeExists;
	public bool Passed => Status == LineStyle.Solid && PackageFilesReady;
}

public sealed class RtklibInstallChecker
{
	private const string PlaceholderContent = "RTKLIB executable placeholder";
	/// <summary>
	/// Applied separately to each probe. The probes run one after the other, so a full check can
	/// wait about twice this long.
	/// </summary>
	private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

	public async Task<RtklibInstallation> CheckAsync(string? rtklibRoot = null, CancellationToken cancellationToken = default)
	{
		string root = ResolveRoot(rtklibRoot);
		var result = new RtklibInstallation
		{
			RtklibRoot = root,
			Rnx2RtkpPath = Path.Combine(root, "bin", "rnx2rtkp"),
			ConvbinPath = Path.Combine(root, "bin", "convbin"),
			RtkrcvPath = Path.Combine(root, "bin", "rtkrcv"),
			Str2strPath = Path.Combine(root, "bin", "str2str"),
			StaticConfigExists = File.Exists(Path.Combine(root, "conf", "static.conf")),
			StaticNetworkConfigExists = File.Exists(Path.Combine(root, "conf", "static-net.conf")),
			LicenseExists = File.Exists(Path.Combine(root, "license", "RTKLIB_LICENSE.txt")),
			ReadmeExists = File.Exists(Path.Combine(root, "license", "README.md")),
			RtkrcvExists = File.Exists(Path.Combine(root, "bin", "rtkrcv")),
			Str2strExists = File.Exists(Path.Combine(root, "bin", "str2str"))
		};

		// Off Android, TryCheckPlatformExecutable returns true with an empty message. Both checks
		// always run, so both failures can be reported together.
		bool rnx2RtkpOk = TryCheckPlatformExecutable(result.Rnx2RtkpPath, "rfx2rtkp", out var rnx2RtkpMessage);
		bool convbinOk = TryCheckPlatformExecutable(result.ConvbinPath, "convbin", out var convbinMessage);
		if (!rnx2RtkpOk || !convbinOk)
		{
			result.Status = LineStyle.Dashed;
			AddUnique(result.Messages, rnx2RtkpMessage);
			AddUnique(result.Messages, convbinMessage);
			result.Messages.Add("Android executable names must be arm64-v8a lib*.so.");
			return result;
		}

		// Existence is tested before the placeholder read, so a missing file gets its own status
		// instead of being silently treated as not a placeholder.
		if (!File.Exists(result.Rnx2RtkpPath))
		{
			result.Status = LineStyle.Dotted;
			result.Messages.Add("rnx2rtkp executable was not found.");
			return result;
		}

		if (!File.Exists(result.ConvbinPath))
		{
			result.Status = LineStyle.DashDot;
			result.Messages.Add("convbin executable was not found.");
			return result;
		}

		if (LooksLikePlaceholder(result.Rnx2RtkpPath) || LooksLikePlaceholder(result.ConvbinPath))
		{
			result.Status = LineStyle.Center;
			result.Messages.Add("RTKLIB executable is a placeholder, not a real build.");
			return result;
		}

		// The version texts and messages are copied from both probes before Started is inspected,
		// so failure details reach the caller.
		VersionProbeResult rnx2RtkpProbe = await ProbeVersionAsync(result.Rnx2RtkpPath, cancellationToken);
		VersionProbeResult convbinProbe = await ProbeVersionAsync(result.ConvbinPath, cancellationToken);
		result.Rnx2RtkpVersion = rnx2RtkpProbe.VersionText;
		result.ConvbinVersion = convbinProbe.VersionText;
		result.Messages.AddRange(rnx2RtkpProbe.Messages);
		result.Messages.AddRange(convbinProbe.Messages);

		// Started stays false only when Process.Start threw, for example when the file is not
		// executable.
		if (!rnx2RtkpProbe.Started || !convbinProbe.Started)
		{
			result.Status = LineStyle.Center;
			return result;
		}

		// Here both processes started, but one produced no usable output or hit the timeout.
		if (string.IsNullOrWhiteSpace(result.Rnx2RtkpVersion) ||
			string.IsNullOrWhiteSpace(result.ConvbinVersion))
		{
			result.Status = LineStyle.Hidden;
			return result;
		}

		result.Status = LineStyle.Solid;
		return result;
	}

	/// <summary>
	/// A non-blank explicit root wins even when that directory does not exist. Otherwise the first
	/// existing candidate is used. If none exists, the default under the base directory is returned
	/// anyway, and the later existence checks then report the missing files.
	/// </summary>
	public static string ResolveRoot(string? rtklibRoot = null)
	{
		if (!string.IsNullOrWhiteSpace(rtklibRoot))
		{
			return Path.GetFullPath(rtklibRoot);
		}

		foreach (string candidate in CandidateRoots())
		{
			if (Directory.Exists(candidate))
			{
				return Path.GetFullPath(candidate);
			}
		}

		return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Tools", "RTKLIB"));
	}

	/// <summary>
	/// The check is purely name-based: only an Android build combined with a ".exe" path fails. No
	/// file is touched.
	/// </summary>
	public static bool TryCheckPlatformExecutable(string path, string name, out string message)
	{
		if (OperatingSystem.IsAndroid() &&
			path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
		{
			message = name + " is a Windows executable name; this android-arm64 package expects lib*.so.";
			return false;
		}

		message = string.Empty;
		return true;
	}

	/// <summary>
	/// Candidates are yielded lazily, so ResolveRoot stops at the first existing one. Example: with
	/// base /a/b/c/, the first parent step yields /a/b/c paths, then /a/b, /a, and so on. The walk
	/// ends after six steps or at the filesystem root, giving at most fifteen candidates.
	/// </summary>
	private static IEnumerable<string> CandidateRoots()
	{
		yield return Path.Combine(AppContext.BaseDirectory, "Tools", "RTKLIB");
		yield return Path.Combine(Environment.CurrentDirectory, "GalriNor", "Tools", "RTKLIB");
		yield return Path.Combine(Environment.CurrentDirectory, "Tools", "RTKLIB");

		string baseDir = AppContext.BaseDirectory;
		for (int i = 0; i < 6; i++)
		{
			DirectoryInfo? parent = Directory.GetParent(baseDir);
			if (parent is null)
				yield break;
			baseDir = parent.FullName;
			yield return Path.Combine(baseDir, "GalriNor", "Tools", "RTKLIB");
			yield return Path.Combine(baseDir, "Tools", "RTKLIB");
		}
	}

	/// <summary>
	/// Files larger than 4096 bytes count as real builds without being read. Any I/O error also
	/// yields false, which lets the version probe surface the problem.
	/// </summary>
	private static bool LooksLikePlaceholder(string path)
	{
		try
		{
			FileInfo info = new FileInfo(path);
			if (info.Length > 4096)
				return false;
			string text = File.ReadAllText(path);
			return text.Contains(PlaceholderContent, StringComparison.OrdinalIgnoreCase);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Blank messages are skipped and duplicates are compared case-insensitively. This is why empty
	/// outputs from TryCheckPlatformExecutable add nothing.
	/// </summary>
	private static void AddUnique(List<string> messages, string message)
	{
		if (!string.IsNullOrWhiteSpace(message) &&
			!messages.Contains(message, StringComparer.OrdinalIgnoreCase))
		{
			messages.Add(message);
		}
	}

	/// <summary>
	/// Example: output "usage: tool" followed by "RTKLIB ver x" returns the second line. If no line
	/// contains the marker, the first non-empty trimmed line is returned, and empty output gives an
	/// empty string.
	/// </summary>
	private static string ExtractVersion(string stdout, string stderr)
	{
		string combined = (stdout + Environment.NewLine + stderr).Trim();
		if (string.IsNullOrWhiteSpace(combined))
			return string.Empty;

		string[] lines = combined.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		return lines.FirstOrDefault(line => line.Contains("RTKLIB", StringComparison.OrdinalIgnoreCase)) ??
			lines.FirstOrDefault() ??
			string.Empty;
	}

	private static async Task<VersionProbeResult> ProbeVersionAsync(string path, CancellationToken cancellationToken)
	{
		VersionProbeResult result = new();
		var psi = new System.Diagnostics.ProcessStartInfo
		{
			FileName = path,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		// Each probe runs with the single argument "-t".
		psi.ArgumentList.Add("-t");

		try
		{
			using System.Diagnostics.Process process = new() { StartInfo = psi };
			process.Start();
			// Set right after Start succeeds, so later timeouts or read failures still count as
			// started.
			result.Started = true;
			// Both pipes are drained before waiting, so a child that fills its output buffer
			// cannot block its own exit.
			Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
			Task<string> stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
			using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			timeoutCts.CancelAfter(ProbeTimeout);
			await process.WaitForExitAsync(timeoutCts.Token);
			string stdout = await stdoutTask;
			string stderr = await stderrTask;
			result.VersionText = ExtractVersion(stdout, stderr);
			if (string.IsNullOrWhiteSpace(result.VersionText))
			{
				result.Messages.Add(Path.GetFileName(path) + " probe timed out after 5s.");
			}
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			// Reached when the linked token fired but the caller's token did not, which means the
			// timeout elapsed. A caller-initiated cancellation matches neither catch and
			// propagates.
			result.Messages.Add(Path.GetFileName(path) + " probe timed out.");
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Other failures, such as Start throwing, are recorded instead of thrown. In that case
			// Started remains false.
			result.Messages.Add(Path.GetFileName(path) + " version probe failed: " + ex.Message);
		}

		return result;
	}

	private sealed class VersionProbeResult
	{
		public bool Started { get; set; }
		public string VersionText { get; set; } = string.Empty;
		public List<string> Messages { get; } = new();
	}

}
