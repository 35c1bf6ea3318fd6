/*
 * Lists the result values a message dialog can return. First is the default.
 */
using GalriNor.App.Models.Input;
using GalriNor.App.Models.Parcel;

namespace GalriNor.App.Services.UI;

public enum MessageDialogResult
{
    First,
    FirstAlt,
    Second,
    SecondAlt,
    Third
}
