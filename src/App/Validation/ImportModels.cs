namespace App.Validation;

public enum ImportSource
{
    First,
    FirstAlt,
    Second
}

public enum ImportStatus
{
    First,
    FirstAlt
}
