using System.IO;
using Velretra.Base;
using Velretra.GyStation.UI.App;

namespace Velretra.GyStation.Model.App
{
    /// <summary>
    /// Which variants are installed: Normal (personal only), Teams (Teams only) or Both.
    /// </summary>
    public enum ClientType
    {
        Normal,
        Teams,
        Both
    }

    /// <summary>
    /// The installed variants, told by the capture programs present beside GyStation.exe. With
    /// neither present the personal variant is assumed.
    /// </summary>
    public class ClientInfo
    {
        public ClientInfo(IPathProvider pathProvider)
        {
            var appDir = pathProvider.GetAssemblyContainingDirectory();
            var isPersonalInstalled = File.Exists(Path.Combine(appDir, AppRegistrar.ExeFileNameStandard));
            IsTeamsInstalled = File.Exists(Path.Combine(appDir, AppRegistrar.ExeFileNameTeams));
            Type = !IsTeamsInstalled ? ClientType.Normal : isPersonalInstalled ? ClientType.Both : ClientType.Teams;
        }

        public ClientType Type { get; }

        public bool IsTeamsInstalled { get; }
    }
}
