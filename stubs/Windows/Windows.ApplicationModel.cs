// Stand-in for Windows.ApplicationModel: a package as the package manager stand-in keeps it.
namespace Windows.ApplicationModel;

public class Package
{
    internal Package(string name, string version, string architecture) => Id = new PackageId(name, version, architecture);

    public PackageId Id { get; }
}

public class PackageId
{
    internal PackageId(string name, string version, string architecture)
    {
        Name = name;
        Version = version;
        Architecture = architecture;
    }

    internal string Name { get; }
    internal string Version { get; }
    internal string Architecture { get; }
    internal string FamilyName { get; set; }

    /// <summary>
    /// Name_Version_Architecture__PublisherId; set once the package joins its family.
    /// </summary>
    public string FullName { get; internal set; }
}
