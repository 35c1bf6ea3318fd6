using System;

namespace TiePoints;

/// <summary>
/// A failure of an imagery tile source whose message the caller should surface, for example a source
/// that is missing its required configuration.
/// </summary>
public class TileRequestException : Exception
{
    /// <summary>
    /// Used by Validate when a source lacks its required configuration.
    /// </summary>
    public TileRequestException(string message) : base(message)
    {
    }

    public TileRequestException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
