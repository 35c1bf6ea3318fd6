/*
 * Declares the lot-info entity record, the result of applying lot info, and the plot-scale
 * settings. PlotScaleSettings.FromSidecar builds its values in layers. It starts from the
 * CONERINFO section of a JSON defaults file, then lets the sidecar's CONERINFO strings override
 * matching keys. Finally it parses PLOT_SCALE and CORNER_NUMBER_FACTOR, falling back to 1000 and 2
 * when a key is missing or unreadable.
 */
using System.Globalization;
using System.Text.Json;
using Alignment;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace ParcelImport
{
    public sealed record LotInfoEntity(
        string EntityId,
        string Handle,
        string LayerName,
        string LotNumber,
        string Claimant,
        int PriorityNumber,
        int ObjectCount,
        string BlockNumber,
        double Area)
    {
        /// <summary>
        /// Only the id, the handle from EnsureHandle and the layer come from the entity; lot
        /// number, claimant and block number start empty, and the counts and area start at zero.
        /// </summary>
        public static LotInfoEntity FromEntity(ScEntity entity) => new(
            entity.Id.ToString(),
            entity.EnsureHandle(),
            entity.LayerName,
            string.Empty,
            string.Empty,
            0,
            0,
            string.Empty,
            0d);
    }
}

namespace GalriNor.App.Services.Parcel
{
    public sealed record LotInfoApplyResult(
        bool Succeeded,
        string Message,
        LotInfoEntity? LotInfo)
    {
        public static LotInfoApplyResult Success(LotInfoEntity lotInfo) =>
            new(true, $"{lotInfo.LayerName} / {lotInfo.LotNumber}에 지번정보가 기입되었습니다.", lotInfo);

        /// <summary>
        /// A failure carries no entity, so callers must check Succeeded before reading LotInfo.
        /// </summary>
        public static LotInfoApplyResult Failure(string message) =>
            new(false, message, null);
    }
}

namespace ParcelImport
{
    public sealed record PlotScaleSettings(
        double PlotScale,
        double CornerNumberFactor)
    {
        private const string DefaultsFileName = "dimension_defaults.json";

        /// <summary>
        /// With PlotScale 1000 and factor 2 this gives 2 × 1000 / 1000 = 2. A zero or negative
        /// product is clamped up to 0.001.
        /// </summary>
        public float CornerNumberTextHeight => (float)Math.Max(CornerNumberFactor * PlotScale / 1000d, 0.001d);

        public static PlotScaleSettings FromSidecar(CadNodSidecarData? nodData)
        {
            var values = CreateDefaultDimensionValues();
            if (nodData is not null)
            {
                // Sidecar values replace file defaults with the same key; the dictionary ignores
                // case, so "plot_scale" overrides "PLOT_SCALE".
                foreach (var pair in SidecarStore.CollectStringValues(nodData, "CONERINFO"))
                {
                    values[pair.Key] = pair.Value;
                }
            }

            return new PlotScaleSettings(
                ReadDouble(values, "PLOT_SCALE", 1000d),
                ReadDouble(values, "CORNER_NUMBER_FACTOR", 2d));
        }

        private static Dictionary<string, string> CreateDefaultDimensionValues()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var path = SupportFileLocator.Shared.ResolveWithFallback(DefaultsFileName, false);
                if (!File.Exists(path))
                {
                    return values;
                }

                using var stream = File.OpenRead(path);
                using var document = JsonDocument.Parse(stream);
                // Only the first object in the CONERINFO array is read; any other shape leaves the
                // dictionary empty, so the fallbacks apply.
                if (!document.RootElement.TryGetProperty("CONERINFO", out var section) ||
                    section.ValueKind != JsonValueKind.Array ||
                    section.GetArrayLength() == 0 ||
                    section[0].ValueKind != JsonValueKind.Object)
                {
                    return values;
                }

                foreach (var property in section[0].EnumerateObject())
                {
                    // Non-string JSON values are kept as their raw text, so the number 500 becomes
                    // "500" and can still be parsed by ReadDouble.
                    values[property.Name] = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? string.Empty
                        : property.Value.ToString();
                }
            }
            catch
            {
                // A missing or malformed defaults file leaves the built-in fallbacks in effect.
            }

            return values;
        }

        private static double ReadDouble(IReadOnlyDictionary<string, string> values, string key, double fallback)
        {
            // The invariant culture makes "1.5" parse the same on every system locale.
            return values.TryGetValue(key, out var raw) &&
                   double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : fallback;
        }
    }
}
