/*
 * Declares the selector enums for traverse row sources and lot description forms.
 */
namespace App.Validation;

public enum TraverseRowSourceKind
{
    First,
    FirstAlt,
    Second
}

public enum LotDescriptionFormKind
{
    First,
    FirstAlt
}
