/*
 * Formats a subdivision layout as a plain-text report and saves it next to its drawing.
 * BuildReportText writes fixed sections of labelled layout values. It adds the actual-area and
 * compliance sections only when ActualRoadLot is filled in. SaveReport derives the output path
 * with GetReportPath, creates the folder and writes the text. Values are appended through their
 * default string conversion, so numbers keep whatever formatting their types produce.
 */
using System.IO;
using System.Text;
using Localization;

namespace Subdivision;

public sealed class ReportWriter
{
    /// <summary>
    /// Overwrites any existing report at the derived path and returns that path. GetReportPath
    /// always joins a folder onto the file name, so the folder can be created first.
    /// CreateDirectory does nothing when the folder already exists.
    /// </summary>
    public string SaveReport(SubdivisionLayout layout, string drawingPath)
    {
        string outputPath = GetReportPath(drawingPath);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        File.WriteAllText(outputPath, this.BuildReportText(layout), Encoding.UTF8);
        return outputPath;
    }

    public string BuildReportText(SubdivisionLayout layout)
    {
        StringBuilder builder = new();
        builder.AppendLine(StringTable.CachedString12935());
        builder.AppendLine(StringTable.CachedString12936());
        builder.AppendLine(StringTable.CachedString12935());
        // Stamps the local time of writing, formatted by the current culture, so two runs on the
        // same layout give different headers.
        builder.AppendLine(StringTable.CbK() + DateTime.Now.ToString());
        builder.AppendLine(StringTable.CachedString12937() + layout.Regulation);
        builder.AppendLine();

        builder.AppendLine(StringTable.CachedString12938());
        builder.AppendLine(StringTable.CachedString12939());
        builder.AppendLine(StringTable.CachedString12940() + layout.GrossArea);
        builder.AppendLine(StringTable.CachedString12941() + layout.HousingType);
        builder.AppendLine(StringTable.CachedString12942() + layout.NumberOfLots);
        builder.AppendLine(StringTable.CachedString12943() + layout.AverageLotSize + StringTable.CachedText12342());
        builder.AppendLine(StringTable.CachedString12944() + layout.DwellingUnits);
        builder.AppendLine(StringTable.CachedString12945() + layout.Density);
        builder.AppendLine();

        builder.AppendLine(StringTable.CachedString12946());
        builder.AppendLine(StringTable.CachedString12939());
        // Each required amount is left-aligned in a 25-character field, so the percentage columns
        // of these six rows line up while the amounts stay shorter than 25 characters.
        builder.AppendLine(StringTable.CachedString12947() + $"{layout.RequiredParks,-25}" + StringTable.bKD() + layout.RequiredParksPercent + StringTable.Bbb());
        builder.AppendLine(StringTable.CachedString12948() + $"{layout.RequiredCommunity,-25}" + StringTable.bKD() + layout.RequiredCommunityPercent + StringTable.Bbb());
        builder.AppendLine(StringTable.CachedString12949() + $"{layout.RequiredOpenSpace,-25}" + StringTable.bKD() + layout.RequiredOpenSpacePercent + StringTable.Bbb());
        builder.AppendLine(StringTable.CachedString12950() + $"{layout.RequiredRoads,-25}" + StringTable.bKD() + layout.RequiredRoadsPercent + StringTable.Bbb());
        builder.AppendLine(StringTable.CachedString12939());
        builder.AppendLine(StringTable.CachedString12951() + $"{layout.RequiredTotal,-25}" + StringTable.bKD() + layout.RequiredTotalPercent + StringTable.Bbb());
        builder.AppendLine(StringTable.CachedString12952() + $"{layout.RequiredSaleable,-25}" + StringTable.bKD() + layout.RequiredSaleablePercent + StringTable.Bbb());
        builder.AppendLine();

        // Actual areas and compliance are printed only when ActualRoadLot holds text. A blank
        // value skips both sections, and the road standards section follows either way.
        if (!string.IsNullOrWhiteSpace(layout.ActualRoadLot))
        {
            builder.AppendLine(StringTable.CachedString12953());
            builder.AppendLine(StringTable.CachedString12939());
            builder.AppendLine(StringTable.CachedString12954() + layout.ActualRoadLot);
            builder.AppendLine(StringTable.CachedString12955() + layout.ActualAlley);
            builder.AppendLine(StringTable.CachedString12956() + layout.ActualNonSaleable);
            builder.AppendLine();

            builder.AppendLine(StringTable.CachedString12957());
            builder.AppendLine(StringTable.CachedString12939());
            builder.AppendLine(StringTable.CachedString12958() + layout.ComplianceStatus);
            builder.AppendLine(StringTable.CachedString12959() + layout.Difference);
            builder.AppendLine();
        }

        builder.AppendLine(StringTable.CachedString12960());
        builder.AppendLine(StringTable.CachedString12939());
        builder.AppendLine(StringTable.CachedString12961() + layout.InterconnectingRoad);
        builder.AppendLine(StringTable.CachedString12962() + layout.MajorRoad);
        builder.AppendLine(StringTable.CachedString12963() + layout.MinorRoad);
        builder.AppendLine(StringTable.CuI() + layout.Alley);
        builder.AppendLine(StringTable.Cui() + layout.MaxBlockNoAlley);
        builder.AppendLine(StringTable.CuJ() + layout.MaxBlockWithAlley);
        builder.AppendLine(StringTable.Cuj() + layout.MaxRowHouse);
        builder.AppendLine(StringTable.CuK() + layout.MaxAlleyLength);
        builder.AppendLine(StringTable.CachedString12935());

        return builder.ToString();
    }

    /// <summary>
    /// Falls back in steps. A blank drawing path yields a fixed file name in the temp folder. A
    /// path with no folder part, such as a bare file name, uses the temp folder. A path with no
    /// base name uses a default base name. The suffix is appended to the base name without its
    /// extension, so C:\jobs\site.dwg gives C:\jobs\site followed by the suffix.
    /// </summary>
    private static string GetReportPath(string drawingPath)
    {
        if (string.IsNullOrWhiteSpace(drawingPath))
        {
            return Path.Combine(Path.GetTempPath(), StringTable.Cuk());
        }

        string? directory = Path.GetDirectoryName(drawingPath);
        string baseName = Path.GetFileNameWithoutExtension(drawingPath);

        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Path.GetTempPath();
        }

        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = StringTable.ug();
        }

        return Path.Combine(directory, baseName + StringTable.CuL());
    }
}
