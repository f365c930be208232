/*
 * Runs the installer as shipped: the embedded payload archive is extracted against its manifest
 * into a temp folder, the extracted setup script is run through PowerShell with the chosen install
 * directory, and installer output lines are filtered into progress text. The extractor test
 * expects a manifest with a wrong hash or a path leading out of the target folder to be refused.
 */
extern alias setup;
using setup::TorroRa.Setup;
using Xunit;

namespace TorroRa.Tests;

public class SetupTests : IDisposable
{
    private readonly string _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    /// <summary>
    /// Returns the exit code as mapped by SetupExitCode together with the progress lines, keeping
    /// only lines that ProgressText turns into text.
    /// </summary>
    private async Task<(int ExitCode, List<string> Progress)> InstallAsync(string installDirectory)
    {
        var payload = Path.Combine(_temp, "payload");
        await using (var archive = EmbeddedPayload.OpenArchive())
            await PayloadExtractor.ExtractAsync(archive, EmbeddedPayload.ReadManifest(), payload, CancellationToken.None);
        var progress = new List<string>();
        var code = await PowerShellRunner.RunAsync(
            PowerShellCommand.Create(Path.Combine(payload, "TorroRa-Setup.ps1"), InstallerArguments.ForBootstrapper(["-InstallDirectory", installDirectory])),
            (line, isError) => { if (ProgressText.FromInstallerLine(line, isError) is { } text) progress.Add(text); },
            CancellationToken.None);
        return (SetupExitCode.FromPowerShell(code), progress);
    }

    [Fact]
    public async Task Install_extracts_the_payload_and_the_script_copies_the_app()
    {
        var installed = Path.Combine(_temp, "installed");
        var (code, progress) = await InstallAsync(installed);
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(installed, "TorroRa.exe")));
        Assert.Contains(progress, line => line.StartsWith("TorroRa is installed"));
    }

    [Fact]
    public async Task Install_into_a_folder_that_cannot_be_made_fails()
    {
        // A folder under /proc cannot be created, so the script is expected to fail and the mapped
        // exit code to be 1.
        var (code, _) = await InstallAsync("/proc/torrora-cannot-exist/app");
        Assert.Equal(1, code);
    }

    [Fact]
    public async Task Extractor_refuses_a_changed_file_and_a_path_outside_the_folder()
    {
        await using var archive = EmbeddedPayload.OpenArchive();
        // The first manifest gives the script a hash of 64 zero characters and the second prefixes
        // its path with ../; the test expects InvalidDataException for each.
        var changed = new PayloadManifest([new PayloadManifestEntry(new string('0', 64), "TorroRa-Setup.ps1")]);
        var escaping = new PayloadManifest([new PayloadManifestEntry(new string('0', 64), "../TorroRa-Setup.ps1")]);
        await Assert.ThrowsAsync<InvalidDataException>(() => PayloadExtractor.ExtractAsync(archive, changed, _temp, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => PayloadExtractor.ExtractAsync(archive, escaping, _temp, CancellationToken.None));
    }
}
