/*
 * Lists the decisions for closing an import file. SaveAndClose is value 0 and so the default.
 */
using System.IO.Compression;
using ACadSharp;
using ACadSharp.Entities;
using Avalonia;
using Avalonia.Media.Imaging;
using SkiaSharp;
using GalriNor.App.Controls;
using GalriNor.App.Models;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Services.Licensing;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public enum ImportFileCloseDecision
{
    SaveAndClose,
    CloseWithoutSaving,
    Cancel,
    Discard,
    Save,
    Close
}
