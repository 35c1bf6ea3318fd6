using System.Text;

namespace Boundary;

/// <summary>
/// Compares strings case-insensitively while ordering embedded digit runs by numeric value.
/// </summary>
internal sealed class NaturalOrderComparer : IComparer<string>
{
	/// <summary>
	/// Shared comparer instance.
	/// </summary>
	private static readonly NaturalOrderComparer s_instance = new();

	/// <summary>
	/// Gets the shared comparer instance.
	/// </summary>
	public static NaturalOrderComparer Instance => s_instance;

	/// <summary>
	/// Compares two strings in natural order.
	/// </summary>
	/// <param name="x">First string.</param>
	/// <param name="y">Second string.</param>
	/// <returns>The ordinal, case-insensitive comparison of the padded keys.</returns>
	public int Compare(string? x, string? y)
	{
		// Null is treated as empty text, so a null sorts with empty strings and before any
		// non-empty value.
		return StringComparer.OrdinalIgnoreCase.Compare(PadDigitRuns(x ?? string.Empty), PadDigitRuns(y ?? string.Empty));
	}

	/// <summary>
	/// Left-pads every run of digits with zeros to a width of twelve characters.
	/// </summary>
	/// <param name="value">Source text.</param>
	/// <returns>Comparison key.</returns>
	private static string PadDigitRuns(string value)
	{
		StringBuilder builder = new(value.Length);
		int index = 0;
		while (index < value.Length)
		{
			// char.IsDigit also accepts non-ASCII decimal digits, which are padded with ASCII
			// zeros the same way.
			if (!char.IsDigit(value[index]))
			{
				builder.Append(value[index]);
				index++;
				continue;
			}

			int runStart = index;
			while (index < value.Length && char.IsDigit(value[index]))
			{
				index++;
			}

			// Padding to twelve lets ordinal comparison order runs numerically, so "Lot 2" gives
			// "Lot 000000000002", which sorts before "Lot 000000000010". Runs longer than twelve
			// are left as is and can then compare by length, not by value.
			builder.Append(value.Substring(runStart, index - runStart).PadLeft(12, '0'));
		}

		return builder.ToString();
	}
}
