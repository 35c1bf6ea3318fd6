/*
 * Loads license text from a file next to the application binaries, then from an embedded resource,
 * and otherwise returns a notice document. The record's second field says which source supplied
 * the text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BaselineProcessing;

public sealed record LicenseDocument(string DisplayText, string SourceDescription);

public static class LicenseLoader
{
	private const string FallbackResourcePath = "Tools/RTKLIB/license/RTKLIB_LICENSE.txt";

	public static LicenseDocument Load()
	{
		// The on-disk file is checked first, so a copy shipped beside the binaries takes
		// precedence over the embedded one.
		var fileCandidate = Path.Combine(AppContext.BaseDirectory, "Tools", "RTKLIB", "license", "RTKLIB_LICENSE.txt");
		if (File.Exists(fileCandidate))
		{
			return new LicenseDocument(File.ReadAllText(fileCandidate, Encoding.UTF8), fileCandidate);
		}

		var assembly = typeof(LicenseLoader).Assembly;
		// Manifest resource names carry folder and namespace prefixes, so the match is an ordinal
		// suffix test. When several resources match, the first one listed wins.
		var resourceName = assembly
			.GetManifestResourceNames()
			.FirstOrDefault(name => name.EndsWith("RTKLIB_LICENSE.txt", StringComparison.Ordinal));
		if (!string.IsNullOrWhiteSpace(resourceName))
		{
			using var stream = assembly.GetManifestResourceStream(resourceName);
			if (stream is not null)
			{
				using var reader = new StreamReader(stream, Encoding.UTF8);
				return new LicenseDocument(reader.ReadToEnd(), "Embedded resource");
			}
		}

		// The same description serves as the source label and as the first line of the display
		// text.
		string description = "License text resource not found";
		return new LicenseDocument(
			$"{description}{Environment.NewLine}{Environment.NewLine}Expected: {FallbackResourcePath}",
			description);
	}
}
