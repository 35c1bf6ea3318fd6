/*
 * Reads GeoTIFF georeferencing from the property items of a System.Drawing.Image into a
 * GeoTiffCrs. ReadGeoTiffInfo runs a fixed sequence. It first decodes the raw tags for pixel
 * scale, tiepoints and the transformation matrix, then fills metadata.GeoKeys from the GeoKey
 * directory. Only after that can the ASCII and double parameter tags attach their values to the
 * keys that point into them. MapGeoKeyValues then turns the collected keys into model type, EPSG
 * code, names, units and projection parameters, and ValidateMetadata sets IsValid, with problems
 * recorded as text in ValidationMessages rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Localization;

namespace App.LotAdjustment
{
    public static class GeoTiffReader
    {
        #region GeoTIFF Tag Constants

        // TIFF Standard Tags
        private const int ModelPixelScaleTag = 33550;
        private const int ModelTiepointTag = 33922;
        private const int ModelTransformationTag = 34264;

        // GeoTIFF Specific Tags
        private const int GeoKeyDirectoryTag = 34735;
        private const int GeoDoubleParamsTag = 34736;
        private const int GeoAsciiParamsTag = 34737;

        // GeoKey IDs - Tier 1 (Essential)
        private const ushort GTModelTypeGeoKey = 1024;
        private const ushort GTCitationGeoKey = 1026;
        private const ushort GeodeticCRSGeoKey = 2048;
        private const ushort GeodeticCitationGeoKey = 2049;
        private const ushort GeogAngularUnitsGeoKey = 2054;
        private const ushort ProjectedCRSGeoKey = 3072;
        private const ushort PCSCitationGeoKey = 3073;
        private const ushort ProjLinearUnitsGeoKey = 3076;
        private const ushort ProjLinearUnitSizeGeoKey = 3077;

        // GeoKey IDs - Tier 2 (Important)
        private const ushort ProjStdParallel1GeoKey = 3078;
        private const ushort ProjStdParallel2GeoKey = 3079;
        private const ushort ProjNatOriginLongGeoKey = 3080;
        private const ushort ProjNatOriginLatGeoKey = 3081;
        private const ushort ProjFalseEastingGeoKey = 3082;
        private const ushort ProjFalseNorthingGeoKey = 3083;
        private const ushort ProjCenterLongGeoKey = 3088;
        private const ushort ProjCenterLatGeoKey = 3089;
        private const ushort ProjScaleAtNatOriginGeoKey = 3092;
        private const ushort ProjScaleAtCenterGeoKey = 3093;
        private const ushort ProjAzimuthAngleGeoKey = 3094;

        #endregion

        /// <summary>
        /// Extrahuje GeoTIFF metadata z System.Drawing.Image
        /// </summary>
        public static GeoTiffCrs ReadGeoTiffInfo(Image image)
        {
            // Every outcome, failures included, is reported through this one object, so callers
            // read IsValid and ValidationMessages instead of catching exceptions.
            var metadata = new GeoTiffCrs();

            // An exception from reading property items or parsing ends extraction in the catch
            // below; fields already filled stay set and the exception text is appended to
            // ValidationMessages.
            try
            {
                // Extrakcia pixel scale
                if (!ExtractPixelScale(image, metadata))
                {
                    // A missing pixel scale does not stop extraction, because the transformation
                    // matrix can still georeference the image. ValidateMetadata later flags the
                    // zero scale when no transformation matrix is present.
                    metadata.ValidationMessages.Add("Chýbajú povinné GeoTIFF tagy");
                }

                // Extrakcia tiepoints a transformačnej matice
                bool hasTiepoints = ExtractTiepoints(image, metadata);
                // Both are attempted, so a file carrying tiepoints and a matrix gets both stored;
                // the transformation call runs even when tiepoints were found.
                bool hasTransformation = ExtractTransformationMatrix(image, metadata);

                // Aspoň jeden z nich musí byť prítomný
                if (!hasTiepoints && !hasTransformation)
                {
                    metadata.ValidationMessages.Add("Chýbajú informácie o transformácii (PixelScale alebo ModelTransformation)");
                    // Returning here skips MapGeoKeyValues and ValidateMetadata, so SystemType is
                    // not mapped and IsValid keeps whatever value GeoTiffCrs starts with.
                    return metadata;
                }

                // Extrakcia GeoKey Directory
                if (!ExtractGeoKeyDirectory(image, metadata))
                {
                    metadata.ValidationMessages.Add("Nepodarilo sa načítať GeoKey Directory");
                    // As with the missing-transformation case, mapping and validation are skipped,
                    // so no GeoKey-derived fields are set.
                    return metadata;
                }

                // Extrakcia ASCII parametrov
                ExtractGeoASCIIParams(image, metadata);

                // Extrakcia Double parametrov
                ExtractGeoDoubleParams(image, metadata);

                // Post-processing - mapovanie hodnôt
                MapGeoKeyValues(metadata);

                // Validácia
                ValidateMetadata(metadata);
            }
            catch (Exception ex)
            {
                metadata.ValidationMessages.Add($"Chyba pri extrakcii GeoTIFF metadát: {ex.Message}");
            }

            return metadata;
        }

        /// <summary>
        /// Extrahuje ModelPixelScaleTag
        /// </summary>
        private static bool ExtractPixelScale(Image image, GeoTiffCrs metadata)
        {
            // HasTag is checked first because GetPropertyItem throws for a tag the image lacks; an
            // absent tag returns false without touching metadata.
            if (!HasTag(image, ModelPixelScaleTag))
                return false;

            var propertyItem = image.GetPropertyItem(ModelPixelScaleTag);
            var data = propertyItem.Value;

            // A shorter value leaves all three scale fields untouched and returns false; bytes
            // past the first 24 are ignored.
            if (data.Length >= 24) // 3 doubles × 8 bytes = 24 bytes
            {
                metadata.PixelScaleX = ReadDouble(data, 0);
                metadata.PixelScaleY = ReadDouble(data, 8);
                metadata.PixelScaleZ = ReadDouble(data, 16);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Extrahuje ModelTiepointTag
        /// </summary>
        private static bool ExtractTiepoints(Image image, GeoTiffCrs metadata)
        {
            if (!HasTag(image, ModelTiepointTag))
                return false;

            var propertyItem = image.GetPropertyItem(ModelTiepointTag);
            var data = propertyItem.Value;
            // Integer division drops a trailing partial record: 100 bytes gives 2 tiepoints and
            // the last 4 bytes are ignored.
            int pointCount = data.Length / 48; // 6 doubles × 8 bytes = 48 bytes per tiepoint

            for (int i = 0; i < pointCount; i++)
            {
                int offset = i * 48;
                var tiepoint = new GeoTiffTiePoint
                {
                    PixelX = ReadDouble(data, offset),
                    PixelY = ReadDouble(data, offset + 8),
                    PixelZ = ReadDouble(data, offset + 16),
                    WorldX = ReadDouble(data, offset + 24),
                    WorldY = ReadDouble(data, offset + 32),
                    WorldZ = ReadDouble(data, offset + 40)
                };

                metadata.Tiepoints.Add(tiepoint);
            }

            // The count includes any tiepoints already in the list, because new ones are appended
            // rather than replacing them.
            return metadata.Tiepoints.Count > 0;
        }

        /// <summary>
        /// Extrahuje ModelTransformationTag
        /// </summary>
        private static bool ExtractTransformationMatrix(Image image, GeoTiffCrs metadata)
        {
            if (!HasTag(image, ModelTransformationTag))
                return false;

            var propertyItem = image.GetPropertyItem(ModelTransformationTag);
            var data = propertyItem.Value;

            // A shorter value leaves TransformationMatrix unchanged and returns false; the 16
            // doubles are stored in the tag's order.
            if (data.Length >= 128) // 16 doubles × 8 bytes = 128 bytes
            {
                metadata.TransformationMatrix = new double[16];
                for (int i = 0; i < 16; i++)
                {
                    metadata.TransformationMatrix[i] = ReadDouble(data, i * 8);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Extrahuje GeoKeyDirectoryTag
        /// </summary>
        private static bool ExtractGeoKeyDirectory(Image image, GeoTiffCrs metadata)
        {
            if (!HasTag(image, GeoKeyDirectoryTag))
                return false;

            var propertyItem = image.GetPropertyItem(GeoKeyDirectoryTag);
            var data = propertyItem.Value;

            // Each directory entry is four unsigned shorts (8 bytes) and entry 0 is the header, so
            // a value under 8 bytes has no header and is rejected.
            int keyCount = data.Length / 8;
            
            if (keyCount < 1) 
                return false;

            // Počet Keys z hlavičky (NumberOfKeys)
            ushort keyVersionCount = ReadUShort(data, 6);
            
            // LEN pre skutočné Keys, ale Key 0 je header
            for (int i = 1; i <= keyVersionCount && i < keyCount; i++)
            {
                int offset = i * 8;

                ushort keyId = ReadUShort(data, offset);
                var geoKey = new GeoKey
                {
                    KeyId = keyId,
                    TiffTagLocation = ReadUShort(data, offset + 2),
                    Count = ReadUShort(data, offset + 4),
                    ValueOffset = ReadUShort(data, offset + 6),
                    KeyName = GetGeoKeyName(keyId)
                };

                // Location 0 means the value sits in the ValueOffset field itself, so it is stored
                // now as an int; keys pointing at other tags get Value later from the ASCII or
                // double readers, or keep it unset.
                if (geoKey.TiffTagLocation == 0)
                {
                    geoKey.Value = (int)geoKey.ValueOffset;
                }

                // Indexer assignment means a repeated KeyId overwrites the earlier entry, so the
                // last one wins.
                metadata.GeoKeys[geoKey.KeyId] = geoKey;
            }

            return true;
        }

        /// <summary>
        /// Extrahuje GeoAsciiParamsTag
        /// </summary>
        private static bool ExtractGeoASCIIParams(Image image, GeoTiffCrs metadata)
        {
            if (!HasTag(image, GeoAsciiParamsTag))
                return false;

            var propertyItem = image.GetPropertyItem(GeoAsciiParamsTag);
            // Trailing NUL bytes are removed from the whole block before offsets are checked, so a
            // key starting inside that padding falls outside the length and gets no Value.
            var asciiData = Encoding.ASCII.GetString(propertyItem.Value).TrimEnd('\0');

            // Pripoj ASCII parametre k príslušným GeoKeys
            foreach (var geoKey in metadata.GeoKeys.Values.Where(k => k.TiffTagLocation == GeoAsciiParamsTag))
            {
                // Keys whose ValueOffset lies past the end are skipped. Count is clamped to the
                // remaining text, so offset 10 with Count 20 in a 25-character block takes 15
                // characters, and the trailing '|' separator is stripped with any NUL.
                if (geoKey.ValueOffset < asciiData.Length)
                {
                    int start = (int)geoKey.ValueOffset;
                    int length = Math.Min((int)geoKey.Count, asciiData.Length - start);
                    geoKey.Value = asciiData.Substring(start, length).TrimEnd('\0', '|');
                }
            }

            return true;
        }

        /// <summary>
        /// Extrahuje GeoDoubleParamsTag
        /// </summary>
        private static bool ExtractGeoDoubleParams(Image image, GeoTiffCrs metadata)
        {
            if (!HasTag(image, GeoDoubleParamsTag))
                return false;

            var propertyItem = image.GetPropertyItem(GeoDoubleParamsTag);
            var data = propertyItem.Value;
            int doubleCount = data.Length / 8;

            // Pripoj double parametre k GeoKeys
            foreach (var geoKey in metadata.GeoKeys.Values.Where(k => k.TiffTagLocation == GeoDoubleParamsTag))
            {
                // ValueOffset here indexes doubles, not bytes, so offset 3 reads bytes 24 to 31;
                // an index at or beyond doubleCount leaves Value unset.
                if (geoKey.ValueOffset < doubleCount)
                {
                    geoKey.Value = ReadDouble(data, (int)geoKey.ValueOffset * 8);
                }
            }

            return true;
        }

        /// <summary>
        /// Mapuje GeoKey hodnoty na fyzikálne hodnoty
        /// </summary>
        private static void MapGeoKeyValues(GeoTiffCrs metadata)
        {
            // Model Type
            if (metadata.GeoKeys.TryGetValue(GTModelTypeGeoKey, out var modelTypeKey))
            {
                // GetIntValue gives 0 for a missing or non-integer Value, which falls to the
                // default arm below and yields Unknown; when the key itself is absent, SystemType
                // keeps its initial value.
                var modelType = GetIntValue(modelTypeKey);
                // GeoTIFF model types are 1 = projected, 2 = geographic and 3 = geocentric. They
                // are mapped onto the GeoTiffModelType values as shown.
                metadata.SystemType = modelType switch
                {
                    1 => GeoTiffModelType.Curved,    // Projected
                    2 => GeoTiffModelType.Straight,  // Geodetic
                    3 => GeoTiffModelType.Closed,    // Geocentric
                    _ => GeoTiffModelType.Unknown
                };
            }

            // Citation
            if (metadata.GeoKeys.TryGetValue(GTCitationGeoKey, out var citationKey))
            {
                // A non-string or unset value yields an empty string rather than null.
                metadata.Citation = GetStringValue(citationKey);
            }

            // PROJEKTOVANÝ SYSTÉM (napr. PrsJTSK)
            if (metadata.SystemType == GeoTiffModelType.Curved)
            {
                // EPSG kód projekcie
                if (metadata.GeoKeys.TryGetValue(ProjectedCRSGeoKey, out var projectedCrsKey))
                {
                    // The EPSG-derived name is only a fallback, which the PCS citation below
                    // replaces whenever it is not blank.
                    metadata.EpsgCode = GetIntValue(projectedCrsKey);
                    metadata.ProjectionName = GetEpsgProjectionName(metadata.EpsgCode.Value);
                }

                // Citation projekcie
                if (metadata.GeoKeys.TryGetValue(PCSCitationGeoKey, out var projCitationKey))
                {
                    var projCitation = GetStringValue(projCitationKey);
                    if (!string.IsNullOrWhiteSpace(projCitation))
                    {
                        metadata.ProjectionName = projCitation;
                    }
                }

                // Lineárne jednotky
                if (metadata.GeoKeys.TryGetValue(ProjLinearUnitsGeoKey, out var linearUnitsKey))
                {
                    // The raw integer is cast to GeoTiffLinearUnit without a range check, so codes
                    // outside the enum still produce a value of that type.
                    metadata.LinearUnits = (GeoTiffLinearUnit)GetIntValue(linearUnitsKey);
                }

                // Veľkosť lineárnej jednotky
                if (metadata.GeoKeys.TryGetValue(ProjLinearUnitSizeGeoKey, out var unitSizeKey))
                {
                    metadata.LinearUnitSize = GetDoubleValue(unitSizeKey);
                }

                // Runs only for projected models, after the unit keys, and adds each projection
                // parameter that is present in GeoKeys.
                ExtractProjectedCoordinateSystemParams(metadata);
            }

            // GEOGRAFICKÝ SYSTÉM
            if (metadata.SystemType == GeoTiffModelType.Straight)
            {
                // EPSG kód datumu
                if (metadata.GeoKeys.TryGetValue(GeodeticCRSGeoKey, out var geodeticCrsKey))
                {
                    // For geographic models the same EpsgCode property holds the geodetic CRS
                    // code, and no projection name is derived.
                    metadata.EpsgCode = GetIntValue(geodeticCrsKey);
                }

                // Citation datumu
                if (metadata.GeoKeys.TryGetValue(GeodeticCitationGeoKey, out var geodeticCitationKey))
                {
                    metadata.DatumName = GetStringValue(geodeticCitationKey);
                }

                // Uhlové jednotky
                if (metadata.GeoKeys.TryGetValue(GeogAngularUnitsGeoKey, out var angularUnitsKey))
                {
                    metadata.AngularUnits = (GeoTiffAngularUnit)GetIntValue(angularUnitsKey);
                }
            }
        }

        /// <summary>
        /// Mapuje parametre projekcie
        /// </summary>
        private static void ExtractProjectedCoordinateSystemParams(GeoTiffCrs metadata)
        {
            // Pairs each GeoKey id with the name used as its ProjectionParameters key; the
            // dictionary is rebuilt on every call.
            var parameterMappings = new Dictionary<ushort, string>
            {
                { ProjStdParallel1GeoKey, StringTable.CMe() },
                { ProjStdParallel2GeoKey, StringTable.CMF() },
                { ProjNatOriginLongGeoKey, StringTable.CMf() },
                { ProjNatOriginLatGeoKey, StringTable.CMG() },
                { ProjFalseEastingGeoKey, StringTable.CMg() },
                { ProjFalseNorthingGeoKey, StringTable.CMH() },
                { ProjCenterLongGeoKey, StringTable.CMh() },
                { ProjCenterLatGeoKey, StringTable.CMI() },
                { ProjScaleAtNatOriginGeoKey, StringTable.CMi() },
                { ProjScaleAtCenterGeoKey, StringTable.CMJ() },
                { ProjAzimuthAngleGeoKey, StringTable.Cbw() }
            };

            foreach (var mapping in parameterMappings)
            {
                if (metadata.GeoKeys.TryGetValue(mapping.Key, out var geoKey))
                {
                    // Values go through GetDoubleValue, so an inline short value becomes a double
                    // and a string value becomes 0.0; ids missing from GeoKeys add nothing.
                    metadata.ProjectionParameters[mapping.Value] = GetDoubleValue(geoKey);
                }
            }
        }

        /// <summary>
        /// Validuje extrahované metadata
        /// </summary>
        private static void ValidateMetadata(GeoTiffCrs metadata)
        {
            // Validity starts true and each failed check clears it, so all three checks run and
            // each adds its own message.
            metadata.IsValid = true;

            // Validácia pixel scale
            if (metadata.TransformationMatrix == null && (metadata.PixelScaleX == 0 || metadata.PixelScaleY == 0))
            {
                // A transformation matrix removes the need for a pixel scale, so a zero scale is
                // an error only when no matrix was read.
                metadata.IsValid = false;
                metadata.ValidationMessages.Add("Neplatný pixel scale");
            }

            // Validácia transformácie
            if (metadata.Tiepoints.Count == 0 && metadata.TransformationMatrix == null)
            {
                metadata.IsValid = false;
                metadata.ValidationMessages.Add("Chýbajú informácie o transformácii");
            }

            // Validácia coordinate system
            if (metadata.SystemType == GeoTiffModelType.Unknown)
            {
                metadata.IsValid = false;
                metadata.ValidationMessages.Add("Neznámy typ súradnicového systému");
            }

            // The success message is added only when nothing was recorded earlier. A
            // missing-pixel-scale message from ReadGeoTiffInfo therefore suppresses it even when
            // IsValid stays true.
            if (metadata.IsValid && metadata.ValidationMessages.Count == 0)
            {
                metadata.ValidationMessages.Add("GeoTIFF metadata sú platné");
            }
        }

        // ========== HELPER METODY ==========

        private static bool HasTag(Image image, int tagId)
        {
            // PropertyIdList is checked for null before searching it, and the result gates every
            // GetPropertyItem call in this class.
            return image.PropertyIdList != null && Array.Exists(image.PropertyIdList, id => id == tagId);
        }

        private static double ReadDouble(byte[] data, int offset)
        {
            // Reads an 8-byte IEEE double; a buffer too short from offset returns 0.0 instead of
            // throwing.
            if (data.Length < offset + 8)
                return 0.0;

            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToDouble(data, offset);
            }
            else
            {
                // On a big-endian host the 8 bytes are copied and reversed so they are read as
                // little-endian, leaving the source array unchanged.
                var reversed = new byte[8];
                Array.Copy(data, offset, reversed, 0, 8);
                Array.Reverse(reversed);
                return BitConverter.ToDouble(reversed, 0);
            }
        }

        private static ushort ReadUShort(byte[] data, int offset)
        {
            // Returns 0 when fewer than 2 bytes remain at offset.
            if (data.Length < offset + 2)
                return 0;

            return BitConverter.ToUInt16(data, offset);
        }

        private static int GetIntValue(GeoKey geoKey)
        {
            // Only int and ushort values convert, while double, string or null give 0, so callers
            // cannot tell an absent value from a stored 0.
            return geoKey.Value switch
            {
                int intValue => intValue,
                ushort ushortValue => ushortValue,
                _ => 0
            };
        }

        private static double GetDoubleValue(GeoKey geoKey)
        {
            // Accepts double or int values; a string or unset Value gives 0.0.
            return geoKey.Value switch
            {
                double doubleValue => doubleValue,
                int intValue => intValue,
                _ => 0.0
            };
        }

        private static string GetStringValue(GeoKey geoKey)
        {
            // Returns empty for a null or non-string Value.
            return geoKey.Value as string ?? string.Empty;
        }

        private static string GetGeoKeyName(ushort keyId)
        {
            // Every id gets a name: unlisted ids get a StringTable prefix followed by the number.
            return keyId switch
            {
                1024 => "GTModelTypeGeoKey",
                1025 => "GTRasterTypeGeoKey", 
                1026 => "GTCitationGeoKey",
                2048 => "GeodeticCRSGeoKey",
                2049 => "GeodeticCitationGeoKey",
                2050 => "GeodeticDatumGeoKey",
                2052 => "PrimeMeridianGeoKey",
                2054 => "GeogAngularUnitsGeoKey",
                2056 => "EllipsoidGeoKey",
                3072 => "ProjectedCRSGeoKey",
                3073 => "PCSCitationGeoKey",
                3074 => "ProjectionGeoKey",
                3075 => "ProjCoordTransGeoKey",
                3076 => "ProjLinearUnitsGeoKey",
                3077 => "ProjLinearUnitSizeGeoKey",
                3078 => "ProjStdParallel1GeoKey",
                3079 => "ProjStdParallel2GeoKey",
                3080 => "ProjNatOriginLongGeoKey",
                3081 => "ProjNatOriginLatGeoKey",
                3082 => "ProjFalseEastingGeoKey",
                3083 => "ProjFalseNorthingGeoKey",
                3088 => "ProjCenterLongGeoKey",
                3089 => "ProjCenterLatGeoKey",
                3092 => "ProjScaleAtNatOriginGeoKey",
                3093 => "ProjScaleAtCenterGeoKey",
                3094 => "ProjAzimuthAngleGeoKey",
                _ => StringTable.Chf() + keyId.ToString()
            };
        }

        private static string GetEpsgProjectionName(int epsgCode)
        {
            // Unlisted codes get a StringTable prefix followed by the code itself.
            return epsgCode switch
            {
                3121 => StringTable.CMy(),
                3122 => StringTable.CMZ(),
                3123 => StringTable.CMz(),
                3124 => StringTable.CmA(),
                3125 => StringTable.Cma(),
                3168 => StringTable.CmB(),
                4326 => StringTable.Cmb(),
                32650 => StringTable.CmC(),
                32651 => StringTable.Cmc(),
                32652 => StringTable.CmD(),
                _ => StringTable.Cmd() + epsgCode.ToString()
            };
        }
    }
}
