/*
 * Pairs a Save As file type kind with its extension; ToString returns the display name so lists
 * show that text.
 */
namespace GalriNor.App.ViewModels
{
    public sealed record SaveAsFileTypeOption(SaveAsFileTypeKind Kind, string DisplayName, string Extension)
    {
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
