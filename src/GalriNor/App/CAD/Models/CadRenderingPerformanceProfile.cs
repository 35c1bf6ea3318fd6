/*
 * Four rendering profiles with explicit values; Quality is zero, the default.
 */
namespace GalriNor.App.CAD.Models;

public enum CadRenderingPerformanceProfile
{
    Quality = 0,
    Performance = 1,
    AndroidTablet = 2,
    Desktop = 3
}
