/*
 * Immutable record of four strings (source, target, linetype, color), compared by value.
 */
namespace Boundary;

public sealed record LayerLink(
    string Source,
    string Target,
    string Linetype,
    string Color);
