/*
 * Tests cover the install helper: its command line run as a separate process, sparse package
 * registration and removal through the Windows PackageManager, deployment error text, and taskbar
 * pinning. The static constructor runs the helper once in this domain, so it becomes the entry
 * assembly whose folder is searched. Each test writes .msix zips holding only a manifest beside
 * the exe. Dispose deletes them and unregisters, so the next test starts without packages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Velretra.InstallHelper;
using Windows.Management.Deployment;
using Xunit;

namespace Velretra.Tests.InstallHelper;

public class InstallHelperTests : IDisposable
{
    /// <summary>
    /// The family name queried for the main package and expected in the error text.
    /// </summary>
    private const string Family = "DorderioInc.Velretra_hshdvh563smf0";
    /// <summary>
    /// The helper's location; packages and pinned programs are placed in its folder.
    /// </summary>
    private static readonly string Exe = typeof(SparsePackageRegistrar).Assembly.Location;
    private static readonly string ExeDir = Path.GetDirectoryName(Exe);

    static InstallHelperTests()
    {
        // Runs the helper in this domain, as the installer would, so that it becomes the entry assembly
        // whose folder the registrar and the pinning search. Here it stops at the version gate.
        AppDomain.CurrentDomain.ExecuteAssembly(Exe, new[] { "install" });
    }

    /// <summary>
    /// Writes a package file beside the exe whose manifest names the package.
    /// </summary>
    private static void WritePackage(string file, string name)
    {
        // The writer is disposed before the archive, so the manifest is flushed into its entry
        // before the zip is closed.
        using var zip = ZipFile.Open(Path.Combine(ExeDir, file), ZipArchiveMode.Create);
        using var manifest = new StreamWriter(zip.CreateEntry("AppxManifest.xml").Open());
        // The version written here reappears in the full package name asserted below.
        manifest.Write($"<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Identity Name=\"{name}\" Publisher=\"CN=Dorderio\" Version=\"1.2.0.0\" /></Package>");
    }

    public void Dispose()
    {
        foreach (var file in Directory.GetFiles(ExeDir, "*.msix")) File.Delete(file);
        SparsePackageRegistrar.Unregister().Wait();
    }

    private static (int ExitCode, string Output) Run(string args)
    {
        // The build output, not the test runner's shadow copy, holds the exe with its libraries.
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(Exe));
        // On Mono the exe cannot be started directly, so the mono launcher runs it with the exe
        // path as its first argument.
        var mono = Type.GetType("Mono.Runtime") != null;
        // Redirecting output requires UseShellExecute to be false.
        var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + args) { UseShellExecute = false, RedirectStandardOutput = true };
        using var process = Process.Start(start);
        // Output is read to the end before waiting, so a full pipe cannot block the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void CommandLineShowsUsageOrStopsAtTheVersionGate()
    {
        // With no command, the helper exits with code 1.
        Assert.Equal(1, Run("").ExitCode);
        var (exitCode, output) = Run("register");
        Assert.Equal(1, exitCode);
        // "register" is not a command-line command, so the usage text is printed.
        Assert.Contains("Velretra.InstallHelper.exe pin_to_taskbar", output);
        // This operating system is older than Windows 10 2004 to the helper: each command does nothing.
        foreach (var command in new[] { "install", "uninstall", "pin_to_taskbar" })
        {
            // Each command succeeds with no output.
            Assert.Equal((0, ""), Run(command));
        }
    }

    [Fact]
    public async Task RegisterStagesAndProvisionsThePackagesBesideTheExe()
    {
        WritePackage("Velretra.msix", "DorderioInc.Velretra");
        WritePackage("VelretraTeamsReplay.msix", "DorderioInc.VelretraTeamsReplay");

        await SparsePackageRegistrar.Register();

        var manager = new PackageManager();
        // The full name joins name, version, neutral architecture, an empty resource id and the
        // publisher id.
        Assert.Equal("DorderioInc.Velretra_1.2.0.0_neutral__hshdvh563smf0", manager.FindPackages(Family).Single().Id.FullName);
        Assert.Single(manager.FindPackages("DorderioInc.VelretraTeamsReplay_hshdvh563smf0"));
        // No video package was written, so none is registered.
        Assert.Empty(manager.FindPackages("DorderioInc.VelretraVideo_hshdvh563smf0"));
    }

    [Fact]
    public async Task UnregisterDeprovisionsAndRemovesEveryFamily()
    {
        WritePackage("Velretra.msix", "DorderioInc.Velretra");
        WritePackage("VelretraVideo.msix", "DorderioInc.VelretraVideo");
        await SparsePackageRegistrar.Register();

        await SparsePackageRegistrar.Unregister();

        var manager = new PackageManager();
        Assert.Empty(manager.FindPackages(Family));
        Assert.Empty(manager.FindPackages("DorderioInc.VelretraVideo_hshdvh563smf0"));
        // Deprovisioning the family again reports an error, because it is no longer provisioned.
        Assert.NotNull((await manager.DeprovisionPackageForAllUsersAsync(Family).AsTask()).ExtendedErrorCode);
    }

    [Fact]
    public async Task FailedDeploymentThrowsWithItsErrorText()
    {
        // The manifest names a package outside the expected family, so provisioning fails.
        WritePackage("Velretra.msix", "DorderioInc.SomethingElse");

        var error = await Assert.ThrowsAsync<Exception>(SparsePackageRegistrar.Register);

        // The message joins the failing call, the error text and the operation on the family.
        Assert.Equal($"packageManager.ProvisionPackageForAllUsersAsync failed. Error No staged package belongs to the family {Family}. provisioning {Family}", error.Message);
    }

    [Fact]
    public async Task PinningStartsEachProgramBesideTheExeInTurn()
    {
        var log = Path.GetTempFileName();
        var programs = new[] { "VelretraTeams.exe", "VelretraTeamsVideo.exe" }.Select(name => Path.Combine(ExeDir, name)).ToArray();
        try
        {
            foreach (var program in programs)
            {
                var name = Path.GetFileName(program);
                // Each script logs its start, sleeps 0.3 s and then logs "done". Overlapping runs
                // would interleave the lines, so the expected order shows each program finished
                // before the next began.
                File.WriteAllText(program, $"#!/bin/sh\necho \"{name} $1\" >> '{log}'\nsleep 0.3\necho \"{name} done\" >> '{log}'\n");
                Process.Start("chmod", $"+x \"{program}\"").WaitForExit();
            }

            await TaskbarPinning.PinToTaskbar();

            Assert.Equal(new[] { "VelretraTeams.exe /pin_to_taskbar", "VelretraTeams.exe done", "VelretraTeamsVideo.exe /pin_to_taskbar", "VelretraTeamsVideo.exe done" }, File.ReadAllLines(log));
        }
        finally
        {
            // The programs and log are removed even when an assertion fails.
            foreach (var program in programs) File.Delete(program);
            File.Delete(log);
        }
    }
}
