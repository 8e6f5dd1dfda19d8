using System.Globalization;
using System.IO;

namespace MelleVel.App.Themes;

/// <summary>
/// Persists only the three-state visual mode. Missing or corrupt data returns System,
/// because a broken color preference must never prevent the utility from launching.
/// </summary>
internal static class FluentPreferences
{
    private static string FilePath
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(Logic.DevEnvironment.DataRootVariable);
            // A blank or whitespace MELLEVEL_DATA_ROOT falls back to LocalApplicationData;
            // otherwise its %VARS% are expanded.
            return Path.Combine(string.IsNullOrWhiteSpace(configured)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelleVel")
                    : Environment.ExpandEnvironmentVariables(configured),
                "ui-theme.txt");
        }
    }

    public static int Read()
    {
        try
        {
            // Text outside 0 to 2 or not an integer reads as 0, same as a missing file.
            return int.TryParse(File.ReadAllText(FilePath), out var mode) && mode is >= 0 and <= 2 ? mode : 0;
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    public static void Save(int value)
    {
        try
        {
            // Path is computed once so the created folder and the written file match.
            var path = FilePath;
            // The folder may not exist yet on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, value.ToString(CultureInfo.InvariantCulture));
        }
        catch (IOException)
        {
            // The current session still changes; there is no separate message surface.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
