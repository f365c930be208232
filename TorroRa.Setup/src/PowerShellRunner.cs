/*
 * Runs the install script through PowerShell (pwsh where it is on PATH, else Windows PowerShell),
 * reporting each output line and returning the exit code.
 */
using System.Diagnostics;
using System.Text;

namespace TorroRa.Setup;

internal static class InstallerArguments
{
    /// <summary>The setup program's own arguments are handed on to the script unchanged.</summary>
    public static IReadOnlyList<string> ForBootstrapper(IReadOnlyList<string> userArguments) => userArguments.ToArray();
}

internal static class ProgressText
{
    private const string Prefix = "Progress:";

    /// <summary>The sentence of a script's "Progress:" line; other lines and errors give null.</summary>
    public static string? FromInstallerLine(string line, bool isError)
    {
        if (isError || !line.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var sentence = line.Substring(Prefix.Length).Trim();
        return sentence.Length == 0 ? null : sentence;
    }
}

internal static class SetupExitCode
{
    public static int FromPowerShell(int exitCode) => exitCode == 0 ? 0 : 1;
}

internal sealed record PowerShellCommand(string FileName, IReadOnlyList<string> Arguments)
{
    public static PowerShellCommand Create(string script, IReadOnlyList<string> arguments) =>
        new(FindPowerShell(), ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script, .. arguments]);

    private static string FindPowerShell()
    {
        var name = Path.DirectorySeparatorChar == '\\' ? "pwsh.exe" : "pwsh";
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            var candidate = Path.Combine(folder, name);
            if (folder.Length > 0 && File.Exists(candidate)) return candidate;
        }
        return Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
    }
}

internal static class PowerShellRunner
{
    public static async Task<int> RunAsync(
        PowerShellCommand command,
        Action<string, bool> onLine,
        CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(command.FileName, string.Join(" ", command.Arguments.Select(Quote)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            }
        };
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data, false); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data, true); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using (cancellationToken.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
        {
            // The parameterless wait also waits for the redirected output to be read to its end.
            await Task.Run(process.WaitForExit);
        }
        cancellationToken.ThrowIfCancellationRequested();
        return process.ExitCode;
    }

    /// <summary>Quotes one argument so the Windows command-line parser gives it back unchanged.</summary>
    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\') { backslashes++; continue; }
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return builder.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
