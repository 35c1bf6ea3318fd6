/*
 * Mutable holder for one point's three double coordinates, each starting at zero.
 */
using System.Text.Json;

namespace BaselineProcessing;

public sealed class EcefPoint
{
    public double EcefX { get; set; }
    public double EcefY { get; set; }
    public double EcefZ { get; set; }
}
