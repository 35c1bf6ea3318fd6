namespace Workflows;

/// <summary>
/// Layer, colour, line type, line type scale and weight that new road edge lines are drawn with.
/// </summary>
internal sealed record RoadEdgeStyle(string LayerName, string ColorName, string LineTypeName, double LineTypeScale, float LineWeight);
