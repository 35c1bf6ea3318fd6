/*
 * Declares two two-value enums and an interface that renders an XDocument and exposes a display
 * path.
 */
namespace App.Validation;

public enum FieldDataObjectType
{
    Native = 0,
    Exported = 1,
}

public enum RedParcelSheetSize
{
    View = 0,
    Edit = 1,
}

public interface IDocumentDisplay
{
    string DisplayPath { get; }

    void Render(System.Xml.Linq.XDocument document);
}
