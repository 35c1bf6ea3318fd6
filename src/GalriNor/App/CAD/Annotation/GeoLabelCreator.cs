/*
 * Builds CAD annotation entities for surveyed parcels and points. CreateLineWithLabel makes a
 * leader line from a marker to a multi-line text on the geo-point layer. CreateCalloutLabels first
 * ensures the boundary layers and asks CreateLabelLines for the text lines that
 * CalloutLabelOptions selects, in order. It then places them as single-line texts stacked downward
 * from one point, each tagged with XData tied to the boundary polyline. Label text comes from the
 * boundary's code-1000 XData strings and its computed area, and heights come from the sidecar
 * data.
 */
using System.Globalization;
using CadImport;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Annotation
{
    /// <summary>
    /// 地理標記文字の作成結果
    /// </summary>
    public sealed record GeoLabelCreationResult(int CreatedEntityCount, string FormattedLatitude, string FormattedLongitude);
}

namespace Geometry
{
    /// <summary>
    /// 引出線付きの注記文字と区画の標記文字を作成するクラス
    /// </summary>
    public sealed class CalloutLabelBuilder
    {
        /// <summary>
        /// Both helpers are made once per builder and reused by every call.
        /// </summary>
        private readonly LabelFactory geoLabelCreator = new();
        private readonly ParcelLabelCalloutService calloutService = new();

        /// <summary>
        /// 2 点を結ぶ引出線と注記文字を作成する
        /// </summary>
        public IReadOnlyList<ScEntity> CreateLineWithLabel(CadDrawing context, ScPoint markerPoint, ScPoint labelPoint, string latitudeText)
        {
            // The geo-point layer is created if missing before the line and text are placed on it,
            // both with by-layer color.
            LabelFactory.EnsureLayer(context, CadDrawing.GeoPointLayerName, CadDrawing.PointLayerColor, false);
            ScLine leaderLine = new(markerPoint, labelPoint, CadDrawing.GeoPointLayerName, CadColor.ByLayer, context.CurrentLineTypeName, context.CurrentLineWeight);
            LabelCreationOptions options = new(CadDrawing.GeoPointLayerName, LabelFactory.GetDefaultTextHeight(context), CadColor.ByLayer, TextAttachmentPoint.TopLeft, 0.0F, CadDrawing.GeoPointLayerName);
            // The text wraps within a width of twelve times the default text height, so a height
            // of 2.5 gives a width of 30. It is anchored top-left at labelPoint, the same point
            // where the leader line ends.
            ScMText label = geoLabelCreator.CreateMText(context, labelPoint, latitudeText, LabelFactory.GetDefaultTextHeight(context) * 12.0F, options);
            return [leaderLine, label];
        }

        /// <summary>
        /// 区画に地番標記、地積標記、共有者標記を作成する
        /// </summary>
        public IReadOnlyList<ScEntity> CreateCalloutLabels(CadDrawing context, ScPolyline boundary, ScPoint labelPoint, CalloutLabelOptions calloutOptions, CadNodSidecarData? nodData = null)
        {
            // Layers are ensured even when no label ends up being created.
            EnsureBoundaryLayers(context);
            List<(string Text, string Layer, float Height)> labels = CreateLabelLines(context, boundary, calloutOptions, nodData);
            if (labels.Count == 0)
            {
                // With no options enabled, or with only the claimant option and no usable claimant
                // text, the result is an empty list and the boundary is left untouched.
                return [];
            }
            boundary.EnsureHandle();

            List<ScEntity> entities = [];
            float halfAreaHeight = GetAreaHeight(nodData) / 2.0F;
            ScPoint currentCenter = labelPoint;
            foreach ((string text, string layer, float height) in labels)
            {
                LabelCreationOptions labelOptions = new(layer, height, CadColor.ByLayer, TextAttachmentPoint.MiddleCenter, 0.0F, null);
                ScDText text2 = geoLabelCreator.CreateText(context, currentCenter, text, labelOptions);
                // Parcel-number text gets callout XData, while area and claimant texts get label
                // XData, with the flag set only for claimant lines.
                if (layer.Equals(CadDrawing.GeoParcelLayerName, StringComparison.OrdinalIgnoreCase))
                {
                    calloutService.ApplyCalloutXData(text2, boundary, true);
                }
                else
                {
                    calloutService.WriteLabelXData(text2, boundary, layer.Equals(CadDrawing.GeoClaimantLayerName, StringComparison.OrdinalIgnoreCase));
                }
                entities.Add(text2);
                currentCenter = currentCenter.Translate(0.0F, -(height + halfAreaHeight));
            }
            return entities;
        }

        /// <summary>
        /// 地番標記を作成するか判定する
        /// </summary>
        public bool ShouldShowParcelNumber(CalloutLabelOptions options)
        {
            return options.ParcelNumberEnabled;
        }

        /// <summary>
        /// Lines come out in a fixed order: parcel number, area, then one or two claimant lines,
        /// and claimant lines reuse the area height.
        /// </summary>
        private static List<(string Text, string Layer, float Height)> CreateLabelLines(CadDrawing context, ScPolyline boundary, CalloutLabelOptions options, CadNodSidecarData? nodData)
        {
            List<(string Text, string Layer, float Height)> labels = [];
            float nameHeight = GetNameHeight(nodData);
            float areaHeight = GetAreaHeight(nodData);
            float claimantHeight = areaHeight;
            if (options.ParcelNumberEnabled)
            {
                labels.Add((StringTable.bSQ() + GetBoundaryName(boundary), CadDrawing.GeoParcelLayerName, nameHeight));
            }

            if (options.AreaEnabled)
            {
                // Area is the absolute polyline area to two decimals in invariant culture, so
                // 123.456 becomes 123.46, and the boundary's winding direction cannot make it
                // negative.
                labels.Add(("地　　積：" + PolylineMath.AbsoluteArea(boundary).ToString("F2", CultureInfo.InvariantCulture) + "㎡", CadDrawing.GeoAreaLayerName, areaHeight));
            }

            if (options.ClaimantEnabled)
            {
                string claimantText = GetClaimantText(boundary);
                // Claimant text is skipped when it is blank or equals the fallback that
                // GetClaimantText returns when there is no second code-1000 item.
                if (!string.IsNullOrWhiteSpace(claimantText) && !claimantText.Equals("点名", StringComparison.OrdinalIgnoreCase))
                {
                    IReadOnlyList<string> claimantLines = options.TwoPersonClaimantEnabled ? SplitClaimantText(claimantText) : [claimantText];
                    foreach (string claimantLine in claimantLines)
                    {
                        labels.Add((claimantLine, CadDrawing.GeoClaimantLayerName, claimantHeight));
                    }
                }
            }

            return labels;
        }

        private static IReadOnlyList<string> SplitClaimantText(string text)
        {
            // Separators are tried in order: full-width space, then 共有, then 外, then ASCII space.
            // The first one found after position 0 that leaves nonblank text on both sides wins. A
            // split on 外 keeps it at the start of the second line, so "A外B" gives "A" and "外B".
            string[] separators = ["　", "共有", "外", " "];
            foreach (string separator in separators)
            {
                int index = text.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
                if (index <= 0)
                {
                    continue;
                }

                string first = text[..index].Trim();
                string second = text[(index + separator.Length)..].Trim();
                if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
                {
                    continue;
                }
                string prefix = separator.Trim().Equals("外", StringComparison.OrdinalIgnoreCase) ? "外" : string.Empty;
                return [first, prefix + second];
            }
            // This is reached, for example, when the text starts with a space. " A B C" splits
            // into three words and returns "A" and "B C", since the first line takes half the
            // words rounded down.
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return [text];
            }
            int firstCount = parts.Length / 2;
            return [string.Join(' ', parts.Take(firstCount)), string.Join(' ', parts.Skip(firstCount))];
        }

        private static string GetBoundaryName(ScEntity boundary)
        {
            // The name is the first code-1000 XData string; without one, the fallback string
            // appears in the parcel-number text as it is.
            return boundary.XData.Items.FirstOrDefault((CadXDataItem item) => item.Code == 1000)?.StringValue ?? "点名";
        }

        private static string GetClaimantText(ScEntity boundary)
        {
            // The claimant is the second code-1000 XData string, so a boundary with only one such
            // item gets the fallback.
            return boundary.XData.Items.Where((CadXDataItem item) => item.Code == 1000).Skip(1).FirstOrDefault()?.StringValue ?? "点名";
        }

        private static float GetNameHeight(CadNodSidecarData? nodData)
        {
            // Name and area heights call the same scale computation with 2.0 and differ only in
            // the settings value passed; nodData may be null.
            return (float)PreferencesSidecar.ComputeScaleFactor(nodData, ScSettings.TextHeightPoint, 2.0, null);
        }

        private static float GetAreaHeight(CadNodSidecarData? nodData)
        {
            return (float)PreferencesSidecar.ComputeScaleFactor(nodData, ScSettings.TextHeight, 2.0, null);
        }

        /// <summary>
        /// The parcel-number layer gets the text color, the claimant layer its own color, and the
        /// root and area layers the common layer color.
        /// </summary>
        private static void EnsureBoundaryLayers(CadDrawing context)
        {
            LabelFactory.EnsureLayer(context, CadDrawing.GeoRootLayerName, CadDrawing.LayerColor, false);
            LabelFactory.EnsureLayer(context, CadDrawing.GeoClaimantLayerName, CadDrawing.ClaimantLayerColor, false);
            LabelFactory.EnsureLayer(context, CadDrawing.GeoAreaLayerName, CadDrawing.LayerColor, false);
            LabelFactory.EnsureLayer(context, CadDrawing.GeoParcelLayerName, CadDrawing.TextLayerColor, false);
        }
    }
}
