/*
 * Pairs a layer name with a factor key, compared by value as a record.
 */
namespace Geometry
{
    public sealed record LayerFactorKey(string LayerName, string FactorKey);
}
