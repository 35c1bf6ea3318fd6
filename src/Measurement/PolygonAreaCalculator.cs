/*
 * Adds no members; every behaviour comes from ParcelEntityConverter.
 */
using ParcelImport;

namespace Measurement;

public sealed class PolygonAreaCalculator : ParcelEntityConverter
{
}
