/*
 * Holds a named-object dictionary as one JSON object, SeltaNo, which CreateDefaultNamedObjects
 * fills when an instance is built.
 */
using System.Text.Json.Nodes;

namespace GalriNor.App.Models.Scalc;

public sealed class ScalcNamedObjectDictionary
{
    public JsonObject SeltaNo { get; set; } = CreateDefaultNamedObjects();

    /// <summary>
    /// Builds new nodes on every call, so no two dictionaries share them; a JsonNode can have only
    /// one parent, and attaching a shared node elsewhere would throw. Four keys start as empty
    /// objects and two as empty arrays.
    /// </summary>
    public static JsonObject CreateDefaultNamedObjects()
    {
        return new JsonObject
        {
            [ScalcDefaultsInvariants.SeltaNoDictionaryKey.Version] = new JsonObject(),
            [ScalcDefaultsInvariants.SeltaNoDictionaryKey.Application] = new JsonObject(),
            [ScalcDefaultsInvariants.SeltaNoDictionaryKey.HeadlessRole] = new JsonObject(),
            [ScalcDefaultsInvariants.SeltaNoDictionaryKey.ObjectDictionaries] = new JsonArray(),
            [ScalcDefaultsInvariants.SeltaNoDictionaryKey.Layouts] = new JsonArray(),
            [ScalcDefaultsInvariants.SeltaNoDictionaryKey.CreatedAt] = new JsonObject()
        };
    }
}
