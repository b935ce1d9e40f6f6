/*
 * Registers and removes a fixed set of MSIX packages whose app files live in the helper's own
 * directory, using the Windows PackageManager API. Register stages each package found beside the
 * entry executable, with that directory as its external location, and provisions it for all users.
 * Unregister deprovisions and removes every listed family. Both end by notifying the shell that
 * associations changed. Registration throws on the first failure, while unregistration logs
 * failures and carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using Windows.Management.Deployment;
using Windows.Foundation;
using Windows.ApplicationModel;

namespace Velretra.InstallHelper;

internal static class SparsePackageRegistrar
{
    /// <summary>
    /// PkgName is the .msix file name looked up in the installation directory; PkgFamilyName
    /// identifies the package for provisioning, lookup and removal.
    /// </summary>
    private record struct Package(string ExeName, string PkgName, string PkgFamilyName);

    /// <summary>
    /// Register stages packages in this order, so a failure leaves every later entry unregistered.
    /// </summary>
    private static readonly List<Package> VelretraPackages = new()
    {
        new Package
        {
            ExeName = "Gyazowin.exe",
            PkgName = "Velretra.msix",
            PkgFamilyName = "DorderioInc.Velretra_hshdvh563smf0"
        },
        new Package
        {
            ExeName = "VelretraVideo.exe",
            PkgName = "VelretraVideo.msix",
            PkgFamilyName = "DorderioInc.VelretraVideo_hshdvh563smf0"
        },
        new Package
        {
            ExeName = "VelretraReplay.exe",
            PkgName = "VelretraReplay.msix",
            PkgFamilyName = "DorderioInc.VelretraReplay_hshdvh563smf0"
        },
        new Package
        {
            ExeName = "VelretraTeams.exe",
            PkgName = "VelretraTeams.msix",
            PkgFamilyName = "DorderioInc.VelretraTeams_hshdvh563smf0"
        },
        new Package
        {
            ExeName = "VelretraTeamsVideo.exe",
            PkgName = "VelretraTeamsVideo.msix",
            PkgFamilyName = "DorderioInc.VelretraTeamsVideo_hshdvh563smf0"
        },
        new Package
        {
            ExeName = "VelretraTeamsReplay.exe",
            PkgName = "VelretraTeamsReplay.msix",
            PkgFamilyName = "DorderioInc.VelretraTeamsReplay_hshdvh563smf0"
        }
    };

    internal static async Task Register()
    {
        // The entry assembly's folder serves as the installation directory; the .msix files are
        // expected there too.
        var assemblyPath = Assembly.GetEntryAssembly()!.Location;
        var installationDir = Path.GetDirectoryName(assemblyPath);

        foreach (var p in VelretraPackages)
        {
            var pkgPath = Path.Combine(installationDir, p.PkgName);
            // A missing .msix is skipped silently, so an install that ships only some packages
            // still registers the rest.
            if (File.Exists(pkgPath))
            {
                // Any exception here leaves the loop, skipping the remaining packages and the
                // shell notification below.
                await RegisterPackageWithExternalLocation(installationDir, pkgPath, p.PkgFamilyName);
            }
        }

        NotifyShellAssociationChanged();
    }

    internal static async Task Unregister()
    {
        foreach (var p in VelretraPackages)
        {
            // Runs for every family whether installed or not; absent families return early and
            // deployment failures are only logged.
            await UnregisterPackage(p.PkgFamilyName);
        }

        NotifyShellAssociationChanged();
    }

    private static async Task RegisterPackageWithExternalLocation(string externalLocation, string pkgPath, string packageFamilyName)
    {
        var externalLocationUri = new Uri(externalLocation);
        var packageUri = new Uri(pkgPath);

        var packageManager = new PackageManager();

        var options = new StagePackageOptions
        {
            ExternalLocationUri = externalLocationUri,
            ForceUpdateFromAnyVersion = true
        };

        var deploymentResult = await packageManager.StagePackageByUriAsync(packageUri, options).AsTask();
        // A non-null ExtendedErrorCode marks failure even though the await completed, so it is
        // raised as an exception here.
        if (deploymentResult.ExtendedErrorCode is not null)
        {
            throw new Exception($"packageManager.StagePackageByUriAsync failed: Error {deploymentResult.ErrorText} staging {packageUri}");
        }

        // Provisioning refers to the just-staged package by family name, so it must run after
        // staging succeeds.
        deploymentResult = await packageManager.ProvisionPackageForAllUsersAsync(packageFamilyName).AsTask();
        if (deploymentResult.ExtendedErrorCode is not null)
        {
            throw new Exception($"packageManager.ProvisionPackageForAllUsersAsync failed. Error {deploymentResult.ErrorText} provisioning {packageFamilyName}");
        }
    }

    private static async Task UnregisterPackage(string packageFamilyName)
    {
        var packageManager = new PackageManager();
        // The lookup is materialised once so the count check and the removal loop see the same
        // set.
        var packages = packageManager.FindPackages(packageFamilyName).ToList();

        if (packages.Count == 0)
        {
            Console.WriteLine($"Package not found for packageFamilyName {packageFamilyName}");
            return;
        }

        Console.WriteLine($"{packageFamilyName} PackageCount = {packages.Count}");

        Console.WriteLine($"Running packageManager.DeprovisionPackageForAllUsersAsync {packageFamilyName}");
        try
        {
            // A deprovisioning failure is only logged, so removal of each installed package still
            // runs.
            var deploymentResult = await packageManager.DeprovisionPackageForAllUsersAsync(packageFamilyName).AsTask();
            if (deploymentResult.ExtendedErrorCode is not null)
            {
                Console.WriteLine($"packageManager.DeprovisionPackageForAllUsersAsync failed. Error {deploymentResult.ErrorText} deprovisioning {packageFamilyName}");
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"packageManager.DeprovisionPackageForAllUsersAsync failed. Error {e}");
        }

        foreach (var p in packages)
        {
            Console.WriteLine($"Running packageManager.RemovePackageAsync {p.Id.FullName}");
            try
            {
                // Each package is removed for all users; a failure is logged and the loop moves on
                // to the next one.
                var deploymentResult = await packageManager.RemovePackageAsync(p.Id.FullName, RemovalOptions.RemoveForAllUsers).AsTask();
                if (deploymentResult.ExtendedErrorCode is not null)
                {
                    Console.WriteLine($"packageManager.RemovePackageAsync failed. Error {deploymentResult.ErrorText} removing {packageFamilyName}");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"packageManager.RemovePackageAsync failed. Error {e}");
            }
        }
    }

    private static void NotifyShellAssociationChanged()
    {
        // Notification failures are logged and swallowed so they cannot fail a register or
        // unregister that otherwise completed.
        try
        {
            ShellHelper.NotifyAssociationChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to notify association changed : {ex}");
        }
    }
}
