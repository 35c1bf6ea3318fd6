/*
 * States whether a corner operation inserts or removes a corner.
 */
namespace GalriNor.App.Models;

public enum InsertRemoveCornerAction
{
    Insert,
    Remove
}
