/*
 * Holds object snap options: a master Enabled switch that is off by default, eight mode flags that
 * default to on, and a 12-pixel screen tolerance. ActiveModesText builds a display string from the
 * mode flags.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalriNor.App.CAD.Models;

public sealed class OsnapSettings
{
    public bool Enabled { get; set; }

    public bool Endpoint { get; set; } = true;

    public bool Midpoint { get; set; } = true;

    public bool Center { get; set; } = true;

    public bool Intersection { get; set; } = true;

    public bool Perpendicular { get; set; } = true;

    public bool Node { get; set; } = true;

    public bool Insertion { get; set; } = true;

    public bool Nearest { get; set; } = true;

    public float SnapToleranceScreenPixels { get; set; } = 12f;

    /// <summary>
    /// System.Text.Json skips this derived text, so only the stored flags and tolerance take part
    /// in serialization.
    /// </summary>
    [JsonIgnore]
    public string ActiveModesText
    {
        get
        {
            // Reads only the mode flags and not Enabled, so the text still lists modes while
            // snapping is switched off.
            List<string> modes = new List<string>();
            if (Endpoint)
                modes.Add("端点");
            if (Midpoint)
                modes.Add("中点");
            if (Center)
                modes.Add("圆心");
            if (Intersection)
                modes.Add("交点");
            if (Perpendicular)
                modes.Add("垂足");
            if (Node)
                modes.Add("节点");
            if (Insertion)
                modes.Add("插入点");
            if (Nearest)
                modes.Add("最近点");
            // Labels are joined in the fixed order of the checks above; if every flag is off, the
            // single fallback label is returned instead.
            return modes.Count > 0 ? string.Join("、", modes) : "无";
        }
    }
}
