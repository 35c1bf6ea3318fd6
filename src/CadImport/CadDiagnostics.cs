/*
 * Builds plain-text diagnostic reports about CAD drawing state and appends them to a log file
 * under the application's base directory. Both public entry points assemble the report in a
 * StringBuilder in a fixed order: context header, optional detail, exception text (error variant
 * only), trigger point, grip editor state, then a drawing summary. The finished text goes to a
 * single locked file append. Each section writer accepts a null argument and writes a "null"
 * marker, so callers can pass whatever context they have. Any exception while building or writing
 * is swallowed, so logging never interrupts the caller.
 */
using System.Globalization;
using System.Text;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace CadImport;

internal static class CadDiagnostics
{
    /// <summary>
    /// Process-wide lock around the file append, so reports from different threads are written one
    /// after another instead of interleaving in the file.
    /// </summary>
    private static readonly object SyncRoot = new();

    /// <summary>
    /// Recomputed on every access; the "logs" folder is created on demand by AppendText, not here.
    /// </summary>
    public static string LogPath => Path.Combine(AppContext.BaseDirectory, "logs", "cad-failures.log");

    /// <summary>
    /// Produces the same layout as WriteLog, with an [Exception] section inserted after the detail
    /// line; exception.ToString() carries the type, message, stack trace and any inner exceptions.
    /// </summary>
    public static void WriteErrorLog(
        string stage,
        Exception exception,
        CadDrawing? engine = null,
        GripEditor? gripService = null,
        ScPoint? point = null,
        string? detail = null)
    {
        try
        {
            var builder = new StringBuilder();
            AppendHeader(builder, stage);
            AppendDetail(builder, detail);
            builder.AppendLine("[Exception]");
            builder.AppendLine(exception.ToString());
            AppendPoint(builder, "Trigger Point", point);
            AppendGripService(builder, gripService);
            AppendCadEngine(builder, engine);
            AppendText(builder.ToString());
        }
        catch
        {
            // 관찰성 기록 실패가 원래 CAD 예외를 다시 덮지 않도록 여기서는 조용히 끝낸다.
        }
    }

    /// <summary>
    /// Intended for non-exception events, but it shares AppendHeader, so these entries also begin
    /// with the "[CAD Failure]" tag.
    /// </summary>
    public static void WriteLog(
        string stage,
        CadDrawing? engine = null,
        GripEditor? gripService = null,
        ScPoint? point = null,
        string? detail = null)
    {
        try
        {
            var builder = new StringBuilder();
            AppendHeader(builder, stage);
            AppendDetail(builder, detail);
            AppendPoint(builder, "Trigger Point", point);
            AppendGripService(builder, gripService);
            AppendCadEngine(builder, engine);
            AppendText(builder.ToString());
        }
        catch
        {
            // 관찰성 기록 실패가 원래 CAD 이벤트 흐름을 방해하지 않도록 무시한다.
        }
    }

    /// <summary>
    /// The "O" format gives a round-trip timestamp with fractional seconds and the local UTC
    /// offset. The process id distinguishes entries written by separate instances that share one
    /// base directory.
    /// </summary>
    private static void AppendHeader(StringBuilder builder, string stage)
    {
        builder.AppendLine("[CAD Failure]");
        builder.AppendLine("[Context]");
        builder.AppendLine("timestamp=" + DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture));
        builder.AppendLine("stage=" + stage);
        builder.AppendLine("pid=" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine("base=" + AppContext.BaseDirectory);
    }

    private static void AppendDetail(StringBuilder builder, string? detail)
    {
        // Blank or whitespace-only detail is omitted rather than written as an empty "detail="
        // line.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            builder.AppendLine("detail=" + detail);
        }
    }

    private static void AppendGripService(StringBuilder builder, GripEditor? gripService)
    {
        if (gripService is null)
        {
            builder.AppendLine("[CadGripService] null");
            return;
        }

        builder.AppendLine("[CadGripService]");
        builder.AppendLine("IsEditing=" + gripService.IsEditing.ToString());
        builder.AppendLine("IsRotatingText=" + gripService.IsRotatingText.ToString());
        AppendGrip(builder, "ActiveGrip", gripService.ActiveGrip);
        AppendGrip(builder, "HoverGrip", gripService.HoverGrip);
    }

    /// <summary>
    /// The grip is a nullable value, so its fields are read from a copy held in value; the owning
    /// entity's type, layer and handle are written next to the grip's own data.
    /// </summary>
    private static void AppendGrip(StringBuilder builder, string prefix, CadGripPoint? grip)
    {
        if (grip is null)
        {
            builder.AppendLine(prefix + "=null");
            return;
        }

        var value = grip.Value;
        builder.AppendLine(prefix + ":");
        builder.AppendLine("EntityId=" + value.EntityId.ToString());
        builder.AppendLine("Entity=" + value.Entity.GetType().Name);
        builder.AppendLine("Layer=" + value.Entity.LayerName);
        builder.AppendLine("Handle=" + value.Entity.Handle);
        builder.AppendLine("GripType=" + value.GripType.ToString());
        builder.AppendLine("Index=" + value.Index.ToString(CultureInfo.InvariantCulture));
        AppendPoint(builder, "World", value.WorldPoint);
    }

    /// <summary>
    /// Writes summary counts first, then three capped sample lists: duplicate-id groups, selected
    /// entities and XData-tagged block references. The caps keep a large or corrupted drawing from
    /// producing an oversized log entry.
    /// </summary>
    private static void AppendCadEngine(StringBuilder builder, CadDrawing? engine)
    {
        if (engine is null)
        {
            builder.AppendLine("[CadEngine] null");
            return;
        }

        var entities = engine.Entities;
        var selected = engine.Selection.SelectedEntities;
        // Counts groups, not entities. For example, ids A,A,A,B,B,C give 2 duplicate groups.
        var duplicateIdGroups = entities
            .GroupBy(entity => entity.Id)
            .Count(group => group.Count() > 1);
        // A block reference counts only when its XData application name matches the default name,
        // ignoring case.
        var xDataReferences = entities
            .OfType<ScBlockReference>()
            .Count(reference => reference.XData.ApplicationName.Equals(CadXData.DefaultApplicationName, StringComparison.OrdinalIgnoreCase));

        builder.AppendLine("[CadEngine]");
        builder.AppendLine("entities=" + entities.Count.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine("selected=" + selected.Count.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine("duplicateGroups=" + duplicateIdGroups.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine("polylines=" + entities.OfType<ScPolyline>().Count().ToString(CultureInfo.InvariantCulture));
        builder.AppendLine("blockReferences=" + entities.OfType<ScBlockReference>().Count().ToString(CultureInfo.InvariantCulture));
        builder.AppendLine("xdataReferences=" + xDataReferences.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine("isDirty=" + engine.IsDirty);

        // Repeats the grouping from the count above and lists at most 8 groups with at most 6
        // entities each; the "count" line still reports the full size of each group.
        foreach (var group in entities.GroupBy(entity => entity.Id).Where(group => group.Count() > 1).Take(8))
        {
            builder.AppendLine("[DuplicateEntityGroup]");
            builder.AppendLine("id=" + group.Key);
            builder.AppendLine("count=" + group.Count().ToString(CultureInfo.InvariantCulture));
            foreach (var entity in group.Take(6))
            {
                AppendEntity(builder, "  Entity", entity);
            }
        }

        // At most 12 selected entities are written. Polylines also get their closed flag, total
        // vertex count and up to 8 vertices.
        foreach (var entity in selected.Take(12))
        {
            builder.AppendLine("[SelectedEntity]");
            AppendEntity(builder, "  Entity", entity);
            if (entity is ScPolyline polyline)
            {
                builder.AppendLine("Selected.Closed=" + polyline.IsClosed.ToString());
                builder.AppendLine("Selected.Vertices=" + polyline.Vertices.Count.ToString(CultureInfo.InvariantCulture));
                AppendPolylineVertices(builder, "Selected", polyline, 8);
            }
        }

        // Lists up to 8 references that pass the same case-insensitive name match, each with up to
        // 12 XData items.
        foreach (var reference in entities.OfType<ScBlockReference>().Where(reference => reference.XData.ApplicationName.Equals(CadXData.DefaultApplicationName, StringComparison.OrdinalIgnoreCase)).Take(8))
        {
            builder.AppendLine("[XDataReference]");
            AppendEntity(builder, "  Entity", reference);
            builder.AppendLine("Reference.BlockName=" + reference.BlockName);
            builder.AppendLine("Reference.AppName=" + reference.XData.ApplicationName);
            foreach (var item in reference.XData.Items.Take(12))
            {
                builder.AppendLine("  XData " + FormatXDataItem(item));
            }
        }
    }

    /// <summary>
    /// Picks one value per item in a fixed order: point, then double, integer, string, and finally
    /// "&lt;null&gt;". For example, a code of 10 with a double of 1.23456789 formats as
    /// "10=1.234568", and 2.50 formats as "10=2.5".
    /// </summary>
    private static string FormatXDataItem(CadXDataItem item)
    {
        var value = item.PointValue is ScPoint point
            ? FormatPoint(point)
            : item.DoubleValue?.ToString("0.######", CultureInfo.InvariantCulture)
              ?? item.IntegerValue?.ToString(CultureInfo.InvariantCulture)
              ?? item.StringValue
              ?? "<null>";
        return item.Code.ToString(CultureInfo.InvariantCulture) + "=" + value;
    }

    private static void AppendEntity(StringBuilder builder, string prefix, ScEntity entity)
    {
        builder.AppendLine(prefix + ":");
        builder.AppendLine("Type=" + entity.GetType().Name);
        builder.AppendLine("Id=" + entity.Id.ToString());
        builder.AppendLine("Handle=" + entity.Handle);
        builder.AppendLine("Layer=" + entity.LayerName);
        builder.AppendLine("RenderSuppressed=" + entity.IsRenderSuppressed.ToString());
    }

    /// <summary>
    /// Writes the first maxCount vertices and then a remainder count. For example, 11 vertices with
    /// maxCount 8 give Vertex[0] through Vertex[7] followed by "Remaining=3".
    /// </summary>
    private static void AppendPolylineVertices(StringBuilder builder, string prefix, ScPolyline polyline, int maxCount)
    {
        var count = Math.Min(polyline.Vertices.Count, maxCount);
        for (var index = 0; index < count; index++)
        {
            AppendPoint(builder, prefix + ".Vertex[" + index.ToString(CultureInfo.InvariantCulture) + "]", polyline.Vertices[index]);
        }

        if (polyline.Vertices.Count > count)
        {
            builder.AppendLine(prefix + ".Vertex.Remaining=" + (polyline.Vertices.Count - count).ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void AppendPoint(StringBuilder builder, string prefix, ScPoint? point)
    {
        if (point is null)
        {
            builder.AppendLine(prefix + "=null");
            return;
        }

        builder.AppendLine(prefix + "=" + FormatPoint(point.Value));
    }

    /// <summary>
    /// Uses the Precise coordinates, rounded to six decimals with trailing zeros dropped, so (1,
    /// 2.5, 0) prints as "1, 2.5, 0".
    /// </summary>
    private static string FormatPoint(ScPoint point)
    {
        return point.PreciseX.ToString("0.######", CultureInfo.InvariantCulture)
            + ", "
            + point.PreciseY.ToString("0.######", CultureInfo.InvariantCulture)
            + ", "
            + point.PreciseZ.ToString("0.######", CultureInfo.InvariantCulture);
    }

    private static void AppendText(string text)
    {
        lock (SyncRoot)
        {
            var directory = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every append is harmless.
                Directory.CreateDirectory(directory);
            }

            // Each call opens, appends and closes the file; the extra newline leaves a blank line
            // between reports.
            File.AppendAllText(LogPath, text + Environment.NewLine, Encoding.UTF8);
        }
    }
}
