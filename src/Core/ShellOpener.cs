using System.Diagnostics;

namespace Core;

/// <summary>
/// Opens a web address (sign-in, checkout or account page) in the system's default browser.
/// </summary>
public sealed class ShellOpener : ILicenseCodeSender
{
    public Task SendAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return Task.CompletedTask;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = code,
            UseShellExecute = true
        });
        return Task.CompletedTask;
    }
}
