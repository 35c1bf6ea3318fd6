using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Subdivision
{
    public sealed partial class AdjoiningCleanup
    {
        /// <summary>
        /// The filters and selectors that AdjoiningCleanup passes to its queries, created once and
        /// shared. The selector fields start empty and are filled by the first query that uses them.
        /// </summary>
        private sealed class LambdaCache
        {
            public static readonly LambdaCache Instance = new();

            public static Func<ScPoint, double>? PointValueSelectorFour;
            public static Func<ScPoint, double>? PointValueSelectorFive;
            public static Func<ScPoint, double>? PointValueSelectorSix;
            public static Func<ScPoint, double>? PointValueSelectorSeven;
            public static Func<ScPoint, double>? PointValueSelectorEight;
            public static Func<ScPoint, double>? PointValueSelectorNine;
            public static Func<ScPoint, double>? PointValueSelectorTen;
            public static Func<KeyValuePair<string, Dictionary<string, object>>, string>? ahde;
            public static Func<KeyValuePair<string, Dictionary<string, object>>, Dictionary<string, object>>? SectionValueSelector;
            public static Func<KeyValuePair<string, object>, string>? PropertyKeySelectorSecond;
            public static Func<KeyValuePair<string, object>, object>? PropertyValueSelectorSecond;
            public static Func<KeyValuePair<string, object>, string>? PropertyKeySelectorThird;
            public static Func<KeyValuePair<string, object>, object>? PropertyValueSelectorThird;

            // Closed outlines on a boundary layer: the section outline that the steps measure and
            // clip against.
            public bool IsClosedOnNamedLayer(ScPolyline polyline) => polyline.IsClosed && IsBoundaryLayer(polyline.LayerName);

            public bool IsClosedOnNamedLayerAlt(ScPolyline polyline) => polyline.IsClosed && IsBoundaryLayer(polyline.LayerName);

            public bool IsClosedOnNamedLayerFourth(ScPolyline polyline) => polyline.IsClosed && IsBoundaryLayer(polyline.LayerName);

            // Closed outlines on a numbered (lot) layer.
            public bool IsClosedOnNumberedLayer(ScPolyline polyline) => polyline.IsClosed && IsLayerNumbered(polyline.LayerName);

            public bool IsClosedOnNumberedLayerAlt(ScPolyline polyline) => polyline.IsClosed && IsLayerNumbered(polyline.LayerName);

            public bool IsClosedOnNumberedLayerThird(ScPolyline polyline) => polyline.IsClosed && IsLayerNumbered(polyline.LayerName);

            public bool IsClosedOnNumberedLayerFourth(ScPolyline polyline) => polyline.IsClosed && IsLayerNumbered(polyline.LayerName);

            // Closed outlines on a section (survey) layer.
            public bool IsClosedSurveyLayerPolyline(ScPolyline polyline) => polyline.IsClosed && IsSectionLayer(polyline.LayerName);

            public bool IsClosedSurveyLayerPolylineAgain(ScPolyline polyline) => polyline.IsClosed && IsSectionLayer(polyline.LayerName);

            public bool IsClosedSheetLayerPolyline(ScPolyline polyline) => polyline.IsClosed && IsSheetLayer(polyline.LayerName);

            public bool HasSheetLayer(ScEntity entity) => IsSheetLayer(entity.LayerName);

            public string GetLayerName(CadLayer layer) => layer.Name;

            public string GetLayerNameText(CadLayer layer) => layer.Name;

            public double PassThroughDouble(double value) => value;

            public double GetPreciseXCopyB(ScPoint point) => point.PreciseX;

            public double GetPreciseYCopyC(ScPoint point) => point.PreciseY;

            public double GetPreciseZCopyC(ScPoint point) => point.PreciseZ;

            public double GetPreciseXCopyD(ScPoint point) => point.PreciseX;

            public double GetPreciseYCopyD(ScPoint point) => point.PreciseY;

            public double GetPreciseXCopyE(ScPoint point) => point.PreciseX;

            public double GetPreciseYCopyE(ScPoint point) => point.PreciseY;

            public string GetEntryKey(KeyValuePair<string, Dictionary<string, object>> entry) => entry.Key;

            public Dictionary<string, object> GetEntryValue(KeyValuePair<string, Dictionary<string, object>> entry) => entry.Value;

            public string GetEntryKeyAlt(KeyValuePair<string, object> entry) => entry.Key;

            public object GetEntryValueAlt(KeyValuePair<string, object> entry) => entry.Value;

            public string GetEntryKeyAltTwo(KeyValuePair<string, object> entry) => entry.Key;

            public object GetEntryValueAltTwo(KeyValuePair<string, object> entry) => entry.Value;
        }
    }
}
