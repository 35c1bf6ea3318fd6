namespace GalriNor.App.Models.Properties;

public enum ObjectPropertyEditorType
{
    Textbox,
    Combobox,
    Numeric,
    Checkbox,
    Coordinate,
    Unit,
    XDataName
}
