// Stand-in for Windows.Management.Deployment, the operating system's package manager. It reads a
// package's identity from the AppxManifest.xml inside the package file and keeps what it staged and
// provisioned in memory for the life of the process, so finding, deprovisioning and removing act on
// what was staged. It checks no signature: provisioning a family ("Name_PublisherId") takes in the
// staged packages of that name, and they take its publisher id. Every operation completes at once;
// a failure comes back as a DeploymentResult with an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Management.Deployment;

public class StagePackageOptions
{
    public Uri ExternalLocationUri { get; set; }
    public bool ForceUpdateFromAnyVersion { get; set; }
}

public struct DeploymentProgress { }

public enum RemovalOptions { None, RemoveForAllUsers }

public class DeploymentResult
{
    internal DeploymentResult(string errorText)
    {
        ErrorText = errorText ?? "";
        if (errorText != null) ExtendedErrorCode = new InvalidOperationException(errorText);
    }

    /// <summary>
    /// Null when the operation succeeded.
    /// </summary>
    public Exception ExtendedErrorCode { get; }
    public string ErrorText { get; }
}

public class PackageManager
{
    private static readonly List<Package> Packages = new();
    private static readonly HashSet<string> ProvisionedFamilies = new();

    /// <summary>
    /// A staged package replaces any staged package of the same name.
    /// </summary>
    public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> StagePackageByUriAsync(Uri packageUri, StagePackageOptions options) => Deploy(() =>
    {
        using var zip = ZipFile.OpenRead(packageUri.LocalPath);
        var manifest = zip.GetEntry("AppxManifest.xml") ?? throw new InvalidDataException($"{packageUri} holds no AppxManifest.xml");
        var identity = XDocument.Load(manifest.Open()).Descendants().Single(e => e.Name.LocalName == "Identity");
        var name = (string)identity.Attribute("Name");
        Packages.RemoveAll(p => p.Id.Name == name);
        Packages.Add(new Package(name, (string)identity.Attribute("Version"), (string)identity.Attribute("ProcessorArchitecture") ?? "neutral"));
        return null;
    });

    public IAsyncOperation<DeploymentResult> ProvisionPackageForAllUsersAsync(string packageFamilyName) => Deploy(() =>
    {
        var separator = packageFamilyName.LastIndexOf('_');
        var staged = Packages.Where(p => separator > 0 && p.Id.Name == packageFamilyName.Substring(0, separator)).ToList();
        if (staged.Count == 0) return $"No staged package belongs to the family {packageFamilyName}.";
        foreach (var p in staged)
        {
            p.Id.FamilyName = packageFamilyName;
            p.Id.FullName = $"{p.Id.Name}_{p.Id.Version}_{p.Id.Architecture}__{packageFamilyName.Substring(separator + 1)}";
        }
        ProvisionedFamilies.Add(packageFamilyName);
        return null;
    });

    public IEnumerable<Package> FindPackages(string packageFamilyName) =>
        Packages.Where(p => p.Id.FamilyName == packageFamilyName).ToList();

    public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> DeprovisionPackageForAllUsersAsync(string packageFamilyName) => Deploy(() =>
        ProvisionedFamilies.Remove(packageFamilyName) ? null : $"The family {packageFamilyName} is not provisioned.");

    public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RemovePackageAsync(string packageFullName, RemovalOptions removalOptions) => Deploy(() =>
        Packages.RemoveAll(p => p.Id.FullName == packageFullName) > 0 ? null : $"The package {packageFullName} is not installed.");

    /// <summary>
    /// Runs a deployment step that returns null or its error text; an exception is its error text too.
    /// </summary>
    private static TaskOperation<DeploymentResult, DeploymentProgress> Deploy(Func<string> step)
    {
        string errorText;
        try
        {
            errorText = step();
        }
        catch (Exception e)
        {
            errorText = e.Message;
        }
        return new TaskOperation<DeploymentResult, DeploymentProgress>(Task.FromResult(new DeploymentResult(errorText)));
    }
}
