using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BaselineProcessing;

/// <summary>
/// One run of an RTKLIB command-line tool: both output streams are collected line by line, each
/// line also going to the progress sink. A run that outlasts the timeout or is cancelled has its
/// process tree stopped and comes back with Stopped set and the output read so far; the caller
/// tells the two apart by its own token. A tool that cannot be started throws as Process.Start does.
/// </summary>
internal sealed record ExternalToolRun(int ExitCode, string Stdout, string Stderr, bool Stopped)
{
    public static async Task<ExternalToolRun> RunAsync(
        ProcessStartInfo startInfo,
        TimeSpan timeout,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Append(stdout, e.Data, progress);
        process.ErrorDataReceived += (_, e) => Append(stderr, e.Data, progress);

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            return new ExternalToolRun(0, stdout.ToString(), stderr.ToString(), true);
        }

        return new ExternalToolRun(process.ExitCode, stdout.ToString(), stderr.ToString(), false);
    }

    private static void Append(StringBuilder buffer, string? line, IProgress<string>? progress)
    {
        if (line is null)
        {
            return;
        }

        lock (buffer)
        {
            buffer.AppendLine(line);
        }

        progress?.Report(line);
    }

    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }
}
