/*
 * Reads, lists, saves and deletes mapping files whose lines each hold six comma-separated fields
 * that become MappingEntry records. Files are looked up first in a per-user writable directory and
 * then under the support-file root held by the injected locator, so a user file with the same name
 * shadows a shipped one both when listing and when resolving. ReadMappingFile and SaveMappingFile
 * both run entries through ValidateEntries, but its messages are only returned as warnings and
 * never stop a read or a write. Saves and deletes touch only the writable directory, and file
 * names pass through NormalizeFileName before any path is built from them.
 */
using System.Globalization;
using Platform;
using GalriNor.App.Services.Survey;

namespace Boundary;

public sealed class MappingFileService
{
	public const string FileExtension = ".txt";

	public const string DefaultFileName = "Mapfile";

	/// <summary>
	/// A mapping name that asks for spot heights only: no mapping, no linework.
	/// </summary>
	public const string SpotHeightTokenValue = "SpotHeight";

	/// <summary>
	/// The two accepted Type values; ValidateEntries matches them case-insensitively and, for
	/// either of them, requires a non-blank Object.
	/// </summary>
	public static readonly IReadOnlyList<string> ObjectTypeNames =
	[
		global::Localization.StringTable.VW(),
		global::Localization.StringTable.aUy()
	];

	public static readonly IReadOnlyList<string> KnownObjects =
	[
		global::Localization.StringTable.bHv(),
		global::Localization.StringTable.CGN(),
		global::Localization.StringTable.CGn(),
		global::Localization.StringTable.CGO(),
		global::Localization.StringTable.CGo(),
		global::Localization.StringTable.CGP(),
		global::Localization.StringTable.KC(),
		global::Localization.StringTable.bhJ(),
		global::Localization.StringTable.CGp(),
		global::Localization.StringTable.aui()
	];

	/// <summary>
	/// Source of the support-file root, user-data paths and template lookups; fixed at
	/// construction.
	/// </summary>
	private readonly global::Alignment.SupportFileLocator supportFileLocator;

	/// <summary>
	/// Passing null uses the shared locator; any other locator changes every root the service reads
	/// from and writes to.
	/// </summary>
	public MappingFileService(global::Alignment.SupportFileLocator? locator = null)
	{
		supportFileLocator = locator ?? global::Alignment.SupportFileLocator.Shared;
	}

	/// <summary>
	/// Directory part of a user-data path built for a file inside a mapping subfolder. Each get
	/// calls CreateDirectory, which does nothing when the folder exists, so even listing, resolving
	/// or deleting creates it on first use.
	/// </summary>
	public string WritableMapfileDirectory
	{
		get
		{
			string text = global::System.IO.Path.GetDirectoryName(supportFileLocator.CreateUserDataPath(global::System.IO.Path.Combine(global::Localization.StringTable.bHa(), global::Localization.StringTable.Cfz())));
			System.IO.Directory.CreateDirectory(text);
			return text;
		}
	}

	public global::System.Collections.Generic.IReadOnlyList<MappingFile> ListMappingFiles()
	{
		// Keyed by file name without extension, case-insensitively, so "Roads" in one directory
		// and "ROADS" in the other collapse into one entry.
		global::System.Collections.Generic.Dictionary<global::System.String, MappingFile> dictionary = new global::System.Collections.Generic.Dictionary<global::System.String, MappingFile>(global::System.StringComparer.OrdinalIgnoreCase);
		// User files go in first and AddMappingFiles never replaces an existing key, so a user
		// file hides a support file of the same name and is reported with IsUserFile true.
		AddMappingFiles(dictionary, WritableMapfileDirectory, isUserFile: true);
		AddMappingFiles(dictionary, global::System.IO.Path.Combine(supportFileLocator.SupportFilesRoot, global::Localization.StringTable.bHa()), isUserFile: false);
		global::System.Collections.Generic.IEnumerable<MappingFile> values = dictionary.Values;
		// Sorted by name with the same case-insensitive comparer used for the keys.
		return [.. global::System.Linq.Enumerable.OrderBy(values, file => file.Name, global::System.StringComparer.OrdinalIgnoreCase)];
	}

	/// <summary>
	/// Collects names only from three subfolders of the support root, each with its own search
	/// patterns; the writable directory is not scanned, so these names can differ from those of
	/// ListMappingFiles.
	/// </summary>
	public global::System.Collections.Generic.IReadOnlyList<string> ListMappingNames()
	{
		// Case-insensitive set: a name found under several folders or patterns appears once.
		global::System.Collections.Generic.HashSet<global::System.String> hashSet = new global::System.Collections.Generic.HashSet<global::System.String>(global::System.StringComparer.OrdinalIgnoreCase);
		AddMappingNames(hashSet, global::System.IO.Path.Combine(supportFileLocator.SupportFilesRoot, global::Localization.StringTable.bgV()), [global::Localization.StringTable.CGA()]);
		AddMappingNames(hashSet, global::System.IO.Path.Combine(supportFileLocator.SupportFilesRoot, global::Localization.StringTable.bgv()), [global::Localization.StringTable.CGa()]);
		AddMappingNames(hashSet, global::System.IO.Path.Combine(supportFileLocator.SupportFilesRoot, global::Localization.StringTable.bgU()),
		[
			global::Localization.StringTable.CGa(),
			global::Localization.StringTable.CGA(),
			global::Localization.StringTable.CGB()
		]);
		global::System.Collections.Generic.IEnumerable<global::System.String> enumerable = hashSet;
		return [.. global::System.Linq.Enumerable.OrderBy(enumerable, name => name, global::System.StringComparer.OrdinalIgnoreCase)];
	}

	/// <summary>
	/// Resolves the name to a path, which throws for a blank name or when NormalizeFileName rejects
	/// it, then reads the file line by line. Lines that parse become entries and the rest become
	/// warnings; the read still succeeds. File.ReadLines throws if no file exists at the resolved
	/// path.
	/// </summary>
	public global::GalriNor.App.Services.Survey.MappingFileReadResult ReadMappingFile(global::System.String name)
	{
		global::System.String text = ResolveMappingPath(name);
		global::System.Collections.Generic.List<MappingEntry> list = new global::System.Collections.Generic.List<MappingEntry>();
		global::System.Collections.Generic.List<global::System.String> list2 = new global::System.Collections.Generic.List<global::System.String>();
		// Physical line number, incremented before the blank-line check so warnings cite the line
		// as it appears in the file even after skipped blank lines.
		global::System.Int32 num = 0;
		global::System.Collections.Generic.IEnumerator<global::System.String> enumerator = global::System.IO.File.ReadLines(text).GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				global::System.String current = enumerator.Current;
				num++;
				if (global::System.String.IsNullOrWhiteSpace(current))
				{
					continue;
				}
				// A line with seven or more fields still yields an entry from its first six, plus
				// a warning.
				if (TryParseEntry(current, out var layer, out var warning))
				{
					list.Add(layer);
					if (!global::System.String.IsNullOrWhiteSpace(warning))
					{
						global::System.Collections.Generic.List<global::System.String> list3 = list2;
						// Warning text: line prefix, line number, separator, then the parser's
						// warning.
						global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(7, 2);
						defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.bZl());
						defaultInterpolatedStringHandler.AppendFormatted(num);
						defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.bIz());
						defaultInterpolatedStringHandler.AppendFormatted(warning);
						list3.Add(defaultInterpolatedStringHandler.ToStringAndClear());
					}
				}
				else
				{
					// Fewer than six fields: the line is dropped and only a message with its
					// number is kept.
					global::System.Collections.Generic.List<global::System.String> list4 = list2;
					global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(27, 1);
					defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.bZl());
					defaultInterpolatedStringHandler.AppendFormatted(num);
					defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CGb());
					list4.Add(defaultInterpolatedStringHandler.ToStringAndClear());
				}
			}
		}
		finally
		{
			global::System.IDisposable disposable = enumerator as global::System.IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
		// An empty result, including a file of only blank or rejected lines, gets an extra warning
		// but is still returned.
		if (list.Count == 0)
		{
			list2.Add(global::Localization.StringTable.CGC());
		}
		// Validation messages follow the per-line ones; they name entry codes rather than line
		// numbers.
		list2.AddRange(ValidateEntries(list));
		// The name is taken from the resolved path, so a full-path argument still yields a bare
		// name without extension.
		return new global::GalriNor.App.Services.Survey.MappingFileReadResult(global::System.IO.Path.GetFileNameWithoutExtension(text), text, list, list2);
	}

	/// <summary>
	/// Writes entries to the writable directory under the name from ChooseFileName. Blank entries
	/// are dropped and the rest trimmed before validation and writing; validation messages go into
	/// the result, but the file is written regardless, even when no entries remain.
	/// </summary>
	public global::GalriNor.App.Services.Survey.MappingFileSaveResult SaveMappingFile(global::System.String selectedMappingName, global::System.String requestedFileName, global::System.Collections.Generic.IEnumerable<MappingEntry> entries)
	{
		global::System.String text = ChooseFileName(selectedMappingName, requestedFileName);
		global::System.Collections.Generic.IEnumerable<MappingEntry> source = entries;
		global::System.Collections.Generic.IEnumerable<MappingEntry> enumerable = global::System.Linq.Enumerable.Where(source, entry => !entry.IsBlank());
		global::System.Collections.Generic.IReadOnlyList<MappingEntry> readOnlyList = [.. global::System.Linq.Enumerable.Select(enumerable, entry => entry.Trimmed())];
		global::System.Collections.Generic.IReadOnlyList<global::System.String> readOnlyList2 = ValidateEntries(readOnlyList);
		// With no entries the file is still created or overwritten, empty, and this warning is
		// appended after the validation messages.
		if (readOnlyList.Count == 0)
		{
			readOnlyList2 = [.. readOnlyList2, global::Localization.StringTable.CGC()];
		}
		// Always the writable directory: saving under a shipped file's name creates a user file
		// that then shadows it in ListMappingFiles and ResolveMappingPath.
		global::System.String text2 = global::System.IO.Path.Combine(WritableMapfileDirectory, text);
		// StreamWriter(path) creates the file or overwrites an existing one.
		global::System.IO.StreamWriter streamWriter = new global::System.IO.StreamWriter(text2);
		try
		{
			foreach (MappingEntry item in readOnlyList)
			{
				streamWriter.WriteLine(FormatEntry(item));
			}
			// The count is of written entries, after blank ones were removed.
			return new global::GalriNor.App.Services.Survey.MappingFileSaveResult(global::System.IO.Path.GetFileNameWithoutExtension(text2), text2, readOnlyList.Count, readOnlyList2);
		}
		finally
		{
			global::System.IDisposable disposable = streamWriter as global::System.IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
	}

	/// <summary>
	/// Deletes only from the writable directory. A name found only as a Private support file
	/// returns false with that file's path and a message; a name found nowhere returns false, an
	/// empty path and a different message. NormalizeFileName throws for blank or invalid names.
	/// </summary>
	public global::GalriNor.App.Services.Survey.MappingFileDeleteResult DeleteMappingFile(global::System.String name)
	{
		global::System.String text = NormalizeFileName(name);
		global::System.String text2 = global::System.IO.Path.Combine(WritableMapfileDirectory, text);
		if (global::System.IO.File.Exists(text2))
		{
			global::System.IO.File.Delete(text2);
			return new global::GalriNor.App.Services.Survey.MappingFileDeleteResult(global::System.IO.Path.GetFileNameWithoutExtension(text2), text2, true, null);
		}
		global::System.String text3;
		if (supportFileLocator.TryResolveKindFile(global::Platform.SupportFileKind.Private, text, out text3))
		{
			return new global::GalriNor.App.Services.Survey.MappingFileDeleteResult(global::System.IO.Path.GetFileNameWithoutExtension(text3), text3, false, global::Localization.StringTable.CGc());
		}
		return new global::GalriNor.App.Services.Survey.MappingFileDeleteResult(global::System.IO.Path.GetFileNameWithoutExtension(text), string.Empty, false, global::Localization.StringTable.CGD());
	}

	/// <summary>
	/// Lookup order: an existing path as given, returned as a full path; then the normalized name
	/// in the writable directory; then the locator's template lookup. The first two branches return
	/// only files that exist.
	/// </summary>
	public global::System.String ResolveMappingPath(global::System.String name)
	{
		global::System.ArgumentException.ThrowIfNullOrWhiteSpace(name, global::Localization.StringTable.CGd());
		// Checked before normalizing, because NormalizeFileName strips directory parts and would
		// lose a path that points elsewhere.
		if (global::System.IO.File.Exists(name))
		{
			return global::System.IO.Path.GetFullPath(name);
		}
		global::System.String text = NormalizeFileName(name);
		global::System.String text2 = global::System.IO.Path.Combine(WritableMapfileDirectory, text);
		if (global::System.IO.File.Exists(text2))
		{
			return text2;
		}
		return supportFileLocator.ResolveTemplateFile(text, true);
	}

	public static global::System.Boolean TryParseEntry(global::System.String line, out MappingEntry entry)
	{
		global::System.String warning;
		return TryParseEntry(line, out entry, out warning);
	}

	/// <summary>
	/// Splits on every comma, trims each field and reads the fifth through IsTinableValue. Example:
	/// "A, B ,C,D,x,7" gives Code "A", Layer "B" and Color "7"; "A,B,C" has three fields and
	/// returns false with Empty; eight fields return true with a warning, and the last two are
	/// discarded.
	/// </summary>
	public static global::System.Boolean TryParseEntry(global::System.String line, out MappingEntry entry, out global::System.String warning)
	{
		global::System.String[] array = line.Split(',');
		if (array.Length < 6)
		{
			entry = MappingEntry.Empty;
			warning = null;
			return false;
		}
		entry = new MappingEntry(array[0].Trim(), array[1].Trim(), array[2].Trim(), array[3].Trim(), IsTinableValue(array[4].Trim()), array[5].Trim());
		warning = ((array.Length > 6) ? global::Localization.StringTable.CGE() : null);
		return true;
	}

	/// <summary>
	/// Returns one message per problem, so one entry can add several; an empty list means no
	/// problems. Blank entries are skipped, and each remaining entry is checked for Code, Layer,
	/// Type, Object and Color independently.
	/// </summary>
	public static global::System.Collections.Generic.IReadOnlyList<global::System.String> ValidateEntries(global::System.Collections.Generic.IEnumerable<MappingEntry> entries)
	{
		global::System.Collections.Generic.List<global::System.String> list = new global::System.Collections.Generic.List<global::System.String>();
		global::System.Collections.Generic.HashSet<global::System.String> hashSet = new global::System.Collections.Generic.HashSet<global::System.String>(global::System.StringComparer.OrdinalIgnoreCase);
		// Shared by every iteration; it is only read when TryParse succeeded for the current
		// entry.
		global::System.Int32 result = 0;
		foreach (MappingEntry item2 in global::System.Linq.Enumerable.Where(entries, entry => !entry.IsBlank()))
		{
			if (global::System.String.IsNullOrWhiteSpace(item2.Code))
			{
				list.Add(global::Localization.StringTable.CGe());
			}
			else if (!hashSet.Add(item2.Code.Trim()))
			{
				// Codes are compared trimmed and case-insensitively, so "ab " after "AB" is
				// reported; the first occurrence is never flagged.
				list.Add(global::Localization.StringTable.CGF() + item2.Code.Trim() + global::Localization.StringTable.CGf());
			}
			if (global::System.String.IsNullOrWhiteSpace(item2.Layer))
			{
				list.Add(global::Localization.StringTable.CGG() + item2.Code + global::Localization.StringTable.blZ());
			}
			else if (!IsValidLayerName(item2.Layer))
			{
				global::System.Collections.Generic.List<global::System.String> list2 = list;
				global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(68, 2);
				defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CGg());
				defaultInterpolatedStringHandler.AppendFormatted(item2.Layer);
				defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CGH());
				defaultInterpolatedStringHandler.AppendFormatted(item2.Code);
				defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CGh());
				list2.Add(defaultInterpolatedStringHandler.ToStringAndClear());
			}
			if (!global::System.Linq.Enumerable.Contains(ObjectTypeNames, item2.Type, global::System.StringComparer.OrdinalIgnoreCase))
			{
				global::System.Collections.Generic.List<global::System.String> list3 = list;
				global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(55, 2);
				defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CGI());
				defaultInterpolatedStringHandler.AppendFormatted(item2.Type);
				defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CGH());
				defaultInterpolatedStringHandler.AppendFormatted(item2.Code);
				defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CGi());
				list3.Add(defaultInterpolatedStringHandler.ToStringAndClear());
			}
			if (item2.Type.Equals(global::Localization.StringTable.VW(), global::System.StringComparison.OrdinalIgnoreCase) && global::System.String.IsNullOrWhiteSpace(item2.Object))
			{
				list.Add(global::Localization.StringTable.CGJ() + item2.Code + global::Localization.StringTable.blZ());
			}
			if (item2.Type.Equals(global::Localization.StringTable.aUy(), global::System.StringComparison.OrdinalIgnoreCase) && global::System.String.IsNullOrWhiteSpace(item2.Object))
			{
				list.Add(global::Localization.StringTable.CGj() + item2.Code + global::Localization.StringTable.blZ());
			}
			// Only a non-blank Color that parses as an invariant-culture integer is range-checked:
			// "300" and "-1" are reported, while "red" or "12.5" pass without a message.
			global::System.Boolean num = !global::System.String.IsNullOrWhiteSpace(item2.Color) && global::System.Int32.TryParse(item2.Color, global::System.Globalization.NumberStyles.Integer, global::System.Globalization.CultureInfo.InvariantCulture, out result);
			if (num)
			{
				num = result < 0 || result > 255;
			}
			if (num)
			{
				global::System.Collections.Generic.List<global::System.String> list4 = list;
				global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(49, 2);
				defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CGK());
				defaultInterpolatedStringHandler.AppendFormatted(result);
				defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CGk());
				defaultInterpolatedStringHandler.AppendFormatted(item2.Code);
				defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CGL());
				list4.Add(defaultInterpolatedStringHandler.ToStringAndClear());
			}
		}
		return list;
	}

	/// <summary>
	/// GetFileName drops any directory part, so "sub/Roads" becomes "Roads" and the result is
	/// always a bare file name. The string-table suffix is appended unless the name already ends
	/// with it in any case.
	/// </summary>
	public static global::System.String NormalizeFileName(global::System.String fileName)
	{
		fileName = global::System.IO.Path.GetFileName((fileName ?? string.Empty).Trim());
		if (global::System.String.IsNullOrWhiteSpace(fileName))
		{
			throw new global::System.ArgumentException(global::Localization.StringTable.CGl(), global::Localization.StringTable.bJM());
		}
		if (fileName.IndexOfAny(global::System.IO.Path.GetInvalidFileNameChars()) >= 0)
		{
			throw new global::System.ArgumentException(global::Localization.StringTable.CGM(), global::Localization.StringTable.bJM());
		}
		if (!fileName.EndsWith(global::Localization.StringTable.aIz(), global::System.StringComparison.OrdinalIgnoreCase))
		{
			global::System.String obj = fileName;
			global::System.String text = global::Localization.StringTable.aIz();
			return obj + text;
		}
		return fileName;
	}

	/// <summary>
	/// True for the first string-table value in any case, or for the second only with exact case;
	/// anything else, including empty, is false.
	/// </summary>
	public static global::System.Boolean IsTinableValue(global::System.String value)
	{
		if (!value.Equals(global::Localization.StringTable.bLI(), global::System.StringComparison.OrdinalIgnoreCase))
		{
			return value.Equals(global::Localization.StringTable.JL(), global::System.StringComparison.Ordinal);
		}
		return true;
	}

	/// <summary>
	/// Fields come out in the same order TryParseEntry reads them, joined with the string-table
	/// separator; Tinable is written through Boolean.ToString as "True" or "False".
	/// </summary>
	private static global::System.String FormatEntry(MappingEntry entry)
	{
		MappingEntry obj = entry.Trimmed();
		string text = global::Localization.StringTable.BBj();
		string[] value = new global::System.String[6]
		{
			obj.Code,
			obj.Layer,
			obj.Type,
			obj.Object,
			null,
			null
		};
		value[4] = obj.Tinable.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
		value[5] = obj.Color;
		return global::System.String.Join(text, value);
	}

	/// <summary>
	/// A non-blank requested name wins; otherwise the selected mapping name is used, with null
	/// turning into empty so that NormalizeFileName throws. Example: requested "  " and selected
	/// "Roads" give "Roads" plus the suffix.
	/// </summary>
	private static global::System.String ChooseFileName(global::System.String selectedMappingName, global::System.String requestedFileName)
	{
		global::System.String text = (global::System.String.IsNullOrWhiteSpace(requestedFileName) ? (selectedMappingName ?? string.Empty) : requestedFileName);
		return NormalizeFileName(text);
	}

	/// <summary>
	/// Missing directories are skipped. Names are file names without extension, and an existing key
	/// is kept, so whichever directory is added first wins.
	/// </summary>
	private static void AddMappingFiles(global::System.Collections.Generic.Dictionary<global::System.String, MappingFile> files, global::System.String directory, global::System.Boolean isUserFile)
	{
		if (!global::System.IO.Directory.Exists(directory))
		{
			return;
		}
		global::System.Collections.Generic.IEnumerator<global::System.String> enumerator = global::System.IO.Directory.EnumerateFiles(directory, global::Localization.StringTable.CGm()).GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				global::System.String current = enumerator.Current;
				global::System.String text = global::System.IO.Path.GetFileNameWithoutExtension(current);
				if (!global::System.String.IsNullOrWhiteSpace(text) && !files.ContainsKey(text))
				{
					files[text] = new MappingFile(text, current, isUserFile);
				}
			}
		}
		finally
		{
			global::System.IDisposable disposable = enumerator as global::System.IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
	}

	/// <summary>
	/// Runs each pattern against the directory; a missing directory adds nothing, and duplicates
	/// across patterns are absorbed by the set.
	/// </summary>
	private static void AddMappingNames(global::System.Collections.Generic.HashSet<global::System.String> names, global::System.String directory, global::System.Collections.Generic.IReadOnlyList<global::System.String> patterns)
	{
		if (!global::System.IO.Directory.Exists(directory))
		{
			return;
		}
		global::System.Collections.Generic.IEnumerator<global::System.String> enumerator = patterns.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				global::System.String current = enumerator.Current;
				global::System.Collections.Generic.IEnumerator<global::System.String> enumerator2 = global::System.IO.Directory.EnumerateFiles(directory, current).GetEnumerator();
				try
				{
					while (enumerator2.MoveNext())
					{
						global::System.String current2 = enumerator2.Current;
						global::System.String text = global::System.IO.Path.GetFileNameWithoutExtension(current2);
						if (!global::System.String.IsNullOrWhiteSpace(text))
						{
							names.Add(text);
						}
					}
				}
				finally
				{
					global::System.IDisposable disposable = enumerator2 as global::System.IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
		}
		finally
		{
			global::System.IDisposable disposable2 = enumerator as global::System.IDisposable;
			if (disposable2 != null)
			{
				disposable2.Dispose();
			}
		}
	}

	/// <summary>
	/// Valid means non-blank, at most 255 characters and free of the twelve listed characters.
	/// Example: "Roads:Main" fails on ':', and a 256-character name fails on length.
	/// </summary>
	private static global::System.Boolean IsValidLayerName(global::System.String layerName)
	{
		if (!global::System.String.IsNullOrWhiteSpace(layerName) && layerName.Length <= 255)
		{
			global::System.Char[] value = new global::System.Char[12]
			{
				'<', '>', '/', '\\', '"', ':', ';', '?', '*', '|',
				'=', '`'
			};
			return layerName.IndexOfAny(value) < 0;
		}
		return false;
	}
}
