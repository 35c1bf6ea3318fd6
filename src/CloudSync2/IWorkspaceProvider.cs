/*
 * Declares a provider of the current ConnectionSettings and a folder validator that works on a
 * root path and a list of required folder names.
 */
namespace CloudSync2;

using System.Collections.Generic;
using GalriNor.App.Services.Cloud;

public interface IWorkspaceProvider
{
    ConnectionSettings GetCurrentStatus();
}

public interface IFolderValidator
{
    IReadOnlyList<string> RequiredFolderNames { get; }

    SeltaNoFolderValidationResult ValidateFolder(string rootPath);
    void EnsureFolderStructure(string rootPath);
}
