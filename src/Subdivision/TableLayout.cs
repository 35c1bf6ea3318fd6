using GalriNor.App.CAD.Entities;

namespace Subdivision;

/// <summary>
/// Describes the grid layout of a drawn table.
/// </summary>
/// <param name="TopLeft">The top-left corner of the table.</param>
/// <param name="RowCount">The number of rows.</param>
/// <param name="RowHeight">The height of each row.</param>
/// <param name="FirstColumnWidth">The width of the first column.</param>
/// <param name="SecondColumnWidth">The width of the second column.</param>
/// <param name="ThirdColumnWidth">The width of the third column.</param>
/// <param name="InternalColumnStartRow">The row at which internal column lines start.</param>
/// <param name="RequiredHorizontalRows">The rows that always receive a horizontal line.</param>
/// <param name="AddHorizontalLines">Indicates whether horizontal lines are added between rows.</param>
/// <param name="LayerName">The layer the table is drawn on.</param>
/// <param name="LineColorName">The name of the line color.</param>
internal sealed record TableLayout(
    ScPoint TopLeft,
    int RowCount,
    double RowHeight,
    double FirstColumnWidth,
    double SecondColumnWidth,
    double ThirdColumnWidth,
    int InternalColumnStartRow,
    IReadOnlyCollection<int> RequiredHorizontalRows,
    bool AddHorizontalLines,
    string LayerName,
    string LineColorName);
