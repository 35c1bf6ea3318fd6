using System;
using System.Threading.Tasks;

namespace Alignment;

/// <summary>
/// Runs an asynchronous step only when a precondition is not already satisfied.
/// </summary>
public static class AsyncGate
{
    /// <summary>
    /// Returns true on both paths, so the result never tells whether the step ran. A step that
    /// throws propagates out of the await instead of producing false.
    /// </summary>
    public static async Task<bool> RunConditionalAsync(Func<bool> isSatisfied, Func<Task> runAsync)
    {
        if (isSatisfied())
            return true;

        await runAsync();
        return true;
    }
}
