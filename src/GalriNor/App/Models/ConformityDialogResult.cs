namespace GalriNor.App.Models;

/// <summary>Name and relationship returned by the conformity dialog.</summary>
public sealed record ConformityDialogResult(
    string Name,
    string Relationship);
