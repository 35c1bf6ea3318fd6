/*
 * Lists the editor kinds for object properties. Checkbox (3) and CheckBox (8) are separate
 * members, not aliases.
 */
namespace GalriNor.App.Models.Properties;

public enum ObjectPropertyEditorType
{
    Textbox,
    Combobox,
    Numeric,
    Checkbox,
    Coordinate,
    Unit,
    XDataName,
    Boolean,
    CheckBox,
    Color,
    Decimal,
    EditableList,
    Integer,
    LayerList,
    LayerPicker,
    LineTypePicker,
    List,
    None,
    Picker,
    ScalePicker,
    Text
}
