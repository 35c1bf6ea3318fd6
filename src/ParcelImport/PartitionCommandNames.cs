using Localization;
using GalriNor.App.Models;

namespace ParcelImport;

public static class PartitionCommandNames
{
    public static string GetPartitionCommand(ParcelPartitionOptions options)
    {
        // This mode returns its own command regardless of the operation and cut method.
        if (options.Mode == PartitionMode.a)
        {
            return StringTable.cNu();
        }

        // Arms are tried in order, so the guarded arms for an operation must stay above its
        // unguarded arm; unmatched combinations fall to the default command.
        var operation = options.SimpleOperation switch
        {
            PartitionSimpleOperation.A when options.CutMethod == PartitionCutMethod.A => StringTable.cNV(),
            PartitionSimpleOperation.A when options.CutMethod == PartitionCutMethod.a => StringTable.cNv(),
            PartitionSimpleOperation.A when options.CutMethod == PartitionCutMethod.B => StringTable.cNW(),
            PartitionSimpleOperation.a when options.CutMethod == PartitionCutMethod.a => StringTable.cNw(),
            PartitionSimpleOperation.a => StringTable.cNX(),
            PartitionSimpleOperation.B => StringTable.cNx(),
            _ => StringTable.cNY()
        };

        return operation;
    }
}
