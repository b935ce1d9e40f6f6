/*
 * Command-line entry point that maps the first argument to one of three package operations and
 * blocks on each with Wait. Every operation first checks the OS version and does nothing on older
 * systems. Otherwise it calls the registrar or pinning helper. On any exception it prints the
 * error, reports it through the lazily built error service and exits with code 1.
 */
using System;
using System.Threading.Tasks;
using Velretra.Base;
using Velretra.Base.Setting.Store;
using Velretra.Error;

namespace Velretra.InstallHelper;

internal class Program
{
    internal static void Main(string[] args)
    {
        // With no arguments, or an unknown first argument below, usage is printed and the process
        // exits with code 1; arguments after the first are ignored.
        if (args.Length == 0)
        {
            PrintUsage();
            Environment.Exit(1);
        }

        switch (args[0])
        {
            case "install":
                ProcessInstallCommand().Wait();
                break;
            case "uninstall":
                ProcessUninstallCommand().Wait();
                break;
            case "pin_to_taskbar":
                ProcessPinToTaskbarCommand().Wait();
                break;
            default:
                PrintUsage();
                Environment.Exit(1);
                break;
        }
    }

    private static void PrintUsage()
    {
        var commandName = AppDomain.CurrentDomain.FriendlyName;
        Console.WriteLine($"Usage: {commandName} install");
        Console.WriteLine($"       {commandName} uninstall");
        Console.WriteLine($"       {commandName} pin_to_taskbar");
    }

    /// <summary>
    /// Below build 10.0.19041 every command returns at once and Main ends normally, so the process
    /// exits with code 0 having done nothing.
    /// </summary>
    private static bool IsSparsePackageSupported()
    {
        var minimumVersion = new Version(10, 0, 19041);
        return Environment.OSVersion.Version >= minimumVersion;
    }

    private static async Task ProcessInstallCommand()
    {
        if (!IsSparsePackageSupported())
        {
            return;
        }

        try
        {
            await SparsePackageRegistrar.Register();
        }
        catch (Exception e)
        {
            Console.WriteLine($"SparsePackageRegistrar#Register failed. : {e}");
            // Value builds the error service on first use, so it exists only once a command fails;
            // awaiting the send before Exit lets the report finish.
            await _errorCollectService.Value.SendExceptionAsync(e);
            Environment.Exit(1);
        }
    }

    private static async Task ProcessUninstallCommand()
    {
        if (!IsSparsePackageSupported())
        {
            return;
        }

        try
        {
            await SparsePackageRegistrar.Unregister();
        }
        catch (Exception e)
        {
            Console.WriteLine($"SparsePackageRegistrar#Unregister failed. : {e}");
            await _errorCollectService.Value.SendExceptionAsync(e);
            Environment.Exit(1);
        }
    }

    private static async Task ProcessPinToTaskbarCommand()
    {
        if (!IsSparsePackageSupported())
        {
            return;
        }

        try
        {
            await TaskbarPinning.PinToTaskbar();
        }
        catch (Exception e)
        {
            Console.WriteLine($"PinToTaskbar failed. : {e}");
            await _errorCollectService.Value.SendExceptionAsync(e);
            Environment.Exit(1);
        }
    }

    // ErrorCollectService
    private static readonly Lazy<SentryErrorCollectService> _errorCollectService = new(() =>
        new(VelretraConfig.SentryDsn, new SettingStore())
    );
}
