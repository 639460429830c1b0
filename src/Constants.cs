namespace Zenrerix.SDK;

public static class Constants
{
    /**
     * The credential keys WinRMClient reads from a profile; RemoveSensitiveFields strips them
     */
    public static readonly string[] SensitiveFields = ["username", "password"];

    /**
     * The program's working directory, under which LoadPluginContext reads plugin-contexts/<file>
     */
    public static string CurrentDir => Directory.GetCurrentDirectory();
}
