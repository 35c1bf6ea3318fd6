/*
 * Writes per-user Windows registry entries under the current user's Software\Classes so the
 * extension opens in the running executable and shows an icon, then tells the shell that
 * associations changed. Register is the only entry point. It does nothing when not on Windows or
 * when the process path is unknown, and it swallows any failure.
 */
using System.Runtime.InteropServices;

namespace Alignment;

public static class FileAssociationRegistrar
{
  private const string ExtensionName = ".scalc";
  private const string ProgId = "GalriNor.Project";
  private const string ApplicationName = "SeltaNo Project";
  private const string IconRelativePath = "Assets\\Icons\\ScalcFileIcon.ico";

  [DllImport("shell32.dll")]
  private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

  public static void Register()
  {
    if (!OperatingSystem.IsWindows())
    {
      return;
    }

    try
    {
      var executablePath = Environment.ProcessPath ?? string.Empty;
      if (string.IsNullOrWhiteSpace(executablePath))
      {
        return;
      }

      var iconPath = TryGetBundledIconPath(executablePath);
      // Uses the executable itself as the icon source when the bundled icon file is absent. Both
      // forms are quoted so that paths containing spaces survive.
      var iconValue = File.Exists(iconPath) ? $"\"{iconPath}\"" : $"\"{executablePath}\"";
      // The shell puts the opened file's path in place of %1; quoting both parts keeps paths with
      // spaces intact.
      var openCommand = $"\"{executablePath}\" \"%1\"";

      using var root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ExtensionName}");
      root.SetValue(null, ProgId);

      using var openWithProgIds = root.CreateSubKey("OpenWithProgids");
      // Adds the ProgId under OpenWithProgids as a name-only entry with no data.
      openWithProgIds.SetValue(ProgId, Array.Empty<byte>(), Microsoft.Win32.RegistryValueKind.None);

      using var appKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}");
      appKey.SetValue(null, ApplicationName);

      using var defaultIcon = appKey.CreateSubKey("DefaultIcon");
      defaultIcon.SetValue(null, iconValue);

      using var command = appKey.CreateSubKey(@"shell\open\command");
      command.SetValue(null, openCommand);
      NotifyShellChanged();
    }
    catch
    {
      // Registration is best-effort and must never prevent the host from starting.
    }
  }

  private static string TryGetBundledIconPath(string executablePath)
  {
    // Prefers the icon next to the app's base directory. When that file is missing, it returns the
    // matching path next to the process executable, which Register still checks with File.Exists
    // before using it.
    var executableDirectoryIcon = Path.Combine(AppContext.BaseDirectory, IconRelativePath);
    if (File.Exists(executableDirectoryIcon))
    {
      return executableDirectoryIcon;
    }

    var executableDirectory = Path.GetDirectoryName(executablePath);
    return string.IsNullOrWhiteSpace(executableDirectory)
      ? executableDirectoryIcon
      : Path.Combine(executableDirectory, IconRelativePath);
  }

  private static void NotifyShellChanged()
  {
    const uint shcneAssocChanged = 0x08000000;
    const uint shcnfIdList = 0x0000;
    SHChangeNotify(shcneAssocChanged, shcnfIdList, nint.Zero, nint.Zero);
  }
}
