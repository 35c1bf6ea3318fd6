/*
 * Turns a table layout into the line geometry of a three-column grid, measured down from its
 * top-left corner. It draws four vertical lines, then horizontal row lines. The two inner
 * verticals start lower so header rows stay unsplit. Every line takes the layout's layer and
 * colour through one helper.
 */
using GalriNor.App.CAD.Entities;

namespace Subdivision;

/// <summary>
/// TECHNICAL DESCRIPTION GEOMETRY TABLE FACTORY.
/// </summary>
internal sealed class TableLineBuilder
{
	/// <summary>
	/// BUILD GEOMETRY LINES FROM TABLE INPUT.
	/// </summary>
	/// <param name="input">TABLE INPUT.</param>
	/// <returns>GEOMETRY LINES.</returns>
	public IReadOnlyList<ScLine> BuildLines(TableLayout input)
	{
		ArgumentNullException.ThrowIfNull(input);

		List<ScLine> lines = new();

		double topY = input.TopLeft.PreciseY;
		double[] xs =
		[
			input.TopLeft.PreciseX,
			input.TopLeft.PreciseX + input.FirstColumnWidth,
			input.TopLeft.PreciseX + input.FirstColumnWidth + input.SecondColumnWidth,
			input.TopLeft.PreciseX + input.FirstColumnWidth + input.SecondColumnWidth + input.ThirdColumnWidth
		];

		double bottomY = topY - input.RowCount * input.RowHeight;
		// Clamping keeps the inner verticals inside the table; a start row of 5 with 3 rows
		// becomes 3, giving zero-length inner lines.
		int internalStart = Math.Clamp(input.InternalColumnStartRow, 0, input.RowCount);

		for (int columnIndex = 0; columnIndex < xs.Length; columnIndex++)
		{
			double lineTopY = columnIndex is 1 or 2
				? topY - internalStart * input.RowHeight
				: topY;

			lines.Add(CreateLine(input, new ScPoint(xs[columnIndex], lineTopY, 0.0d), new ScPoint(xs[columnIndex], bottomY, 0.0d)));
		}

		// Using <= visits RowCount + 1 boundaries; 3 rows give y at top and at 1, 2 and 3 row
		// heights below.
		for (int rowIndex = 0; rowIndex <= input.RowCount; rowIndex++)
		{
			// The top and bottom borders are always drawn, and other rows only when
			// AddHorizontalLines is set or the row is listed as required.
			if (!input.AddHorizontalLines
				&& rowIndex != 0
				&& rowIndex != input.RowCount
				&& !input.RequiredHorizontalRows.Contains(rowIndex))
			{
				continue;
			}

			double y = topY - rowIndex * input.RowHeight;
			lines.Add(CreateLine(input, new ScPoint(xs[0], y, 0.0d), new ScPoint(xs[^1], y, 0.0d)));
		}

		return lines;
	}

	/// <summary>
	/// CREATE ONE GEOMETRY LINE.
	/// </summary>
	/// <param name="input">TABLE INPUT.</param>
	/// <param name="start">START POINT.</param>
	/// <param name="end">END POINT.</param>
	/// <returns>LINE.</returns>
	private static ScLine CreateLine(TableLayout input, ScPoint start, ScPoint end)
	{
		return new ScLine(
			start,
			end,
			input.LayerName,
			input.LineColorName,
			Localization.StringTable.bHv(),
			-1.0f);
	}
}
