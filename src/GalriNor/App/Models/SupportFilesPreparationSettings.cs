/*
 * Holds the source folder, target folder and overwrite flag for preparing support files, with
 * defaults that depend on the platform. Clone returns a separate instance with the same three
 * values, so later edits to one do not affect the other.
 */
using System;
using System.IO;

namespace GalriNor.App.Models;

public sealed class SupportFilesPreparationSettings
{
    public string SourceFolder
    {
        get => _sourceFolder;
        set => _sourceFolder = value;
    }

    public string TargetFolder
    {
        get => _targetFolder;
        set => _targetFolder = value;
    }

    public bool ForceOverwrite
    {
        get => _forceOverwrite;
        set => _forceOverwrite = value;
    }

    public SupportFilesPreparationSettings Clone()
    {
        return new SupportFilesPreparationSettings
        {
            SourceFolder = SourceFolder,
            TargetFolder = TargetFolder,
            ForceOverwrite = ForceOverwrite
        };
    }

    /// <summary>
    /// On Android both folders start empty. Elsewhere the source is a fixed drive path and the
    /// target is a SupportFiles folder under the application's base directory.
    /// </summary>
    private string _sourceFolder = OperatingSystem.IsAndroid() ? string.Empty : @"C:\lisp";
    private string _targetFolder = OperatingSystem.IsAndroid()
        ? string.Empty
        : Path.Combine(AppContext.BaseDirectory, "SupportFiles");
    private bool _forceOverwrite;
}
