/*
 * Orders strings so embedded numbers sort by value. Both inputs are trimmed and null counts as
 * empty. Strings equal apart from case fall back to ordinal order, the pinned value sorts first,
 * and all-digit strings sort before the rest and compare by magnitude. Mixed strings are compared
 * run by run. SortNatural and SortNaturalBy pass the singleton to OrderBy, and each comparison
 * path ends in a tie-break on the raw text or its length.
 */
namespace Platform;

public sealed class NaturalStringComparer : IComparer<string>
{
    private const string PinnedFirstValue = "<pinned>";

    private static readonly NaturalStringComparer _instance = new NaturalStringComparer();

    private NaturalStringComparer()
    {
    }

    public static NaturalStringComparer Instance => _instance;

    public int Compare(string? x, string? y)
    {
        var left = x?.Trim() ?? string.Empty;
        var right = y?.Trim() ?? string.Empty;
        if (left.Equals(right, StringComparison.OrdinalIgnoreCase))
        {
            // At this point the strings differ only in case, so ordinal order decides: "A" (65)
            // sorts before "a" (97).
            return string.Compare(left, right, StringComparison.Ordinal);
        }

        var leftPinned = left.Equals(PinnedFirstValue, StringComparison.OrdinalIgnoreCase);
        var rightPinned = right.Equals(PinnedFirstValue, StringComparison.OrdinalIgnoreCase);
        if (leftPinned || rightPinned)
        {
            // If both sides were pinned they were already equal above, so exactly one side is
            // pinned here.
            return leftPinned ? -1 : 1;
        }

        var leftNumeric = IsAllDigits(left);
        var rightNumeric = IsAllDigits(right);
        if (leftNumeric || rightNumeric)
        {
            if (leftNumeric && rightNumeric)
            {
                var numericResult = CompareNumeric(left, right);
                return numericResult != 0
                    ? numericResult
                    : string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
            }

            // Exactly one side is all digits, and that side sorts first: "10" before "a1".
            return leftNumeric ? -1 : 1;
        }

        var mixedResult = CompareMixed(left, right);
        return mixedResult != 0
            ? mixedResult
            : string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    public static IEnumerable<string> SortNatural(IEnumerable<string> values)
    {
        return values.OrderBy(value => value, Instance);
    }

    public static IEnumerable<T> SortNaturalBy<T>(IEnumerable<T> source, Func<T, string> keySelector)
    {
        return source.OrderBy(keySelector, Instance);
    }

    private static int CompareMixed(string left, string right)
    {
        var leftIndex = 0;
        var rightIndex = 0;
        // Walks both strings in alternating runs of digits and non-digits. When one side sits at a
        // digit and the other at text, the else branch takes an empty run on the digit side, so
        // "1a" compares "" with "b" and sorts before "b".
        while (leftIndex < left.Length && rightIndex < right.Length)
        {
            var leftStart = leftIndex;
            var rightStart = rightIndex;
            if (char.IsDigit(left[leftIndex]) && char.IsDigit(right[rightIndex]))
            {
                while (leftIndex < left.Length && char.IsDigit(left[leftIndex]))
                {
                    leftIndex++;
                }

                while (rightIndex < right.Length && char.IsDigit(right[rightIndex]))
                {
                    rightIndex++;
                }

                // For "file2" against "file10", the text runs "file" tie, then the digit runs 2
                // and 10 differ in trimmed length (1 < 2), so "file2" sorts first.
                var digitResult = CompareDigitRuns(
                    left.AsSpan(leftStart, leftIndex - leftStart),
                    right.AsSpan(rightStart, rightIndex - rightStart));
                if (digitResult != 0)
                {
                    return digitResult;
                }
            }
            else
            {
                while (leftIndex < left.Length && !char.IsDigit(left[leftIndex]))
                {
                    leftIndex++;
                }

                while (rightIndex < right.Length && !char.IsDigit(right[rightIndex]))
                {
                    rightIndex++;
                }

                var textResult = string.Compare(
                    left.Substring(leftStart, leftIndex - leftStart),
                    right.Substring(rightStart, rightIndex - rightStart),
                    StringComparison.OrdinalIgnoreCase);
                if (textResult != 0)
                {
                    return textResult;
                }
            }
        }

        // Reached when one string runs out and every run so far has tied; the full lengths then
        // decide, so "a1" sorts before "a1b".
        return left.Length.CompareTo(right.Length);
    }

    private static int CompareNumeric(string left, string right)
    {
        return CompareDigitRuns(left.AsSpan(), right.AsSpan());
    }

    private static int CompareDigitRuns(ReadOnlySpan<char> left, ReadOnlySpan<char> right)
    {
        var trimmedLeft = TrimLeadingZeros(left);
        var trimmedRight = TrimLeadingZeros(right);
        // With leading zeros removed, a longer digit run is the larger number, so runs of any
        // length compare without parsing or overflow.
        var lengthResult = trimmedLeft.Length.CompareTo(trimmedRight.Length);
        if (lengthResult != 0)
        {
            return lengthResult;
        }

        var valueResult = string.Compare(trimmedLeft.ToString(), trimmedRight.ToString(), StringComparison.Ordinal);
        if (valueResult != 0)
        {
            return valueResult;
        }

        // When the values are equal, the run with more leading zeros sorts after: "7" before
        // "007".
        return left.Length.CompareTo(right.Length);
    }

    private static ReadOnlySpan<char> TrimLeadingZeros(ReadOnlySpan<char> digits)
    {
        var start = 0;
        // The loop stops before the last digit, so "000" becomes "0" rather than empty; an empty
        // span stays empty.
        while (start < digits.Length - 1 && digits[start] == '0')
        {
            start++;
        }

        return digits.Slice(start);
    }

    private static bool IsAllDigits(string value)
    {
        // The length check keeps "" out of the numeric group, so "5" sorts before "", while ""
        // sorts before "abc" on the mixed path.
        return value.Length > 0 && value.All(char.IsDigit);
    }
}
