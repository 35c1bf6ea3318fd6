/*
 * Maps partition options to a command name from StringTable. Complex mode has its own name
 * whatever the other settings are; otherwise the simple operation and cut method pick one.
 */
using Localization;
using GalriNor.App.Models;

namespace ParcelImport;

public static class PartitionCommandNames
{
    public static string GetPartitionCommand(ParcelPartitionOptions options)
    {
        if (options.Mode == PartitionMode.Complex)
        {
            return StringTable.cNu();
        }

        // Arms are tried in order, so AddDistance with Radial is matched before plain AddDistance.
        // Any unlisted combination falls to cNY().
        var operation = options.SimpleOperation switch
        {
            PartitionSimpleOperation.None when options.CutMethod == PartitionCutMethod.Parallel => StringTable.cNV(),
            PartitionSimpleOperation.None when options.CutMethod == PartitionCutMethod.Radial => StringTable.cNv(),
            PartitionSimpleOperation.None when options.CutMethod == PartitionCutMethod.Angled => StringTable.cNW(),
            PartitionSimpleOperation.AddDistance when options.CutMethod == PartitionCutMethod.Radial => StringTable.cNw(),
            PartitionSimpleOperation.AddDistance => StringTable.cNX(),
            PartitionSimpleOperation.LocateCorner => StringTable.cNx(),
            _ => StringTable.cNY()
        };

        return operation;
    }
}
