/*
 * Six selection modes; only Pick and Filter have explicit values, the others follow as 2 to 5.
 */
namespace GalriNor.App.Models;

public enum ChangeTextWidthFactorSelectionMode
{
    Pick = 0,
    Filter = 1,
    CurrentSelection,
    PickTextEntity,
    ClickedTexts,
    NewlyCreatedText
}
