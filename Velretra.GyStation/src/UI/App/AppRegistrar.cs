/*
 * Registers and removes the app in two Windows integrations: the startup list, through
 * IStartupService, and the image-file context menu, through IContextMenuService. All executable
 * paths are resolved against the directory read once from the path provider in the constructor.
 * Context-menu registration starts with a full unregister pass. That pass covers the generic
 * "image" key plus each supported extension, under both app names and in both the current and the
 * Old form. It then adds entries only for executables present on disk, and the isTeams flag
 * decides which of the two menu entries gets the G access key.
 */
using System.IO;
using System.Linq;
using Velretra.Base;
using Velretra.GyStation.Model.Service;
using Velretra.GyStation.Properties;

namespace Velretra.GyStation.UI.App
{
    public class AppRegistrar
    {
        private readonly IContextMenuService _contextMenuService;
        private readonly IStartupService _startupService;
        private readonly bool _isTeams;
        private readonly string _appDir;

        /// <summary>
        /// Extensions that receive menu entries; the query and unregister loops also include the
        /// "image" key, which the register methods here never write.
        /// </summary>
        private static readonly string[] SupportedExtensions = new[]
        {".png", ".gif", ".jpg", ".jpeg", ".webp"};

        private static readonly string ContextMenuAppNameStandard = "Velretra";
        private static readonly string ContextMenuAppNameTeams = "VelretraTeams";
        private static readonly string StartupAppName = "Velretra";

        internal static readonly string ExeFileNameStandard = "Gyazowin.exe";
        internal static readonly string ExeFileNameTeams = "VelretraTeams.exe";
        internal static readonly string ExeFileNameStation = "GyStation.exe";

        public AppRegistrar(IContextMenuService contextMenuService, IStartupService startupService, IPathProvider pathProvider, bool isTeams)
        {
            _contextMenuService = contextMenuService;
            _startupService = startupService;
            _isTeams = isTeams;

            _appDir = pathProvider.GetAssemblyContainingDirectory();
        }

        public void RegisterToStartupApps()
        {
            // The startup entry launches GyStation.exe from the app directory, whichever variant
            // flag was passed in.
            _startupService.RegisterApp(StartupAppName, Path.Combine(_appDir, ExeFileNameStation));
        }

        public void UnregisterFromStartupApps()
        {
            _startupService.UnregisterApp(StartupAppName);
        }

        public bool IsRegisteredToContextMenu()
        {
            // Checks six keys ("image" plus five extensions) with four lookups each and returns
            // true at the first hit, so a leftover entry under either name or in either form
            // counts as registered.
            foreach (var ext in new[] {"image"}.Concat(SupportedExtensions))
            {
                if (_contextMenuService.IsAppRegistered(ext, ContextMenuAppNameStandard)) return true;
                if (_contextMenuService.IsAppRegistered(ext, ContextMenuAppNameTeams)) return true;
                if (_contextMenuService.IsAppRegisteredOld(ext, ContextMenuAppNameStandard)) return true;
                if (_contextMenuService.IsAppRegisteredOld(ext, ContextMenuAppNameTeams)) return true;
            }

            return false;
        }

        public void UnregisterFromContextMenu()
        {
            foreach (var ext in new[] {"image"}.Concat(SupportedExtensions))
            {
                _contextMenuService.UnregisterApp(ext, ContextMenuAppNameStandard);
                _contextMenuService.UnregisterApp(ext, ContextMenuAppNameTeams);
                _contextMenuService.UnregisterAppOld(ext, ContextMenuAppNameStandard);
                _contextMenuService.UnregisterAppOld(ext, ContextMenuAppNameTeams);
            }
        }

        public void RegisterToContextMenu()
        {
            // Clearing first removes earlier entries, including Old-form and "image" entries that
            // the register methods below never create.
            UnregisterFromContextMenu();

            RegisterStandardToContextMenu();
            RegisterTeamsToContextMenu();
        }

        private void RegisterStandardToContextMenu()
        {
            var exePath = Path.Combine(_appDir, ExeFileNameStandard);
            // A missing executable means no entries for this variant, while the removal done
            // beforehand still stands.
            if (!File.Exists(exePath)) return;

            // The shell replaces %1 with the clicked file's path; both parts are quoted so paths
            // containing spaces stay single arguments.
            var command = ('"' + exePath + "\" \"%1\"");
            var subMenuName = Resources.ContextSendToVelretra;
            // The ampersand marks G as the menu access key; with isTeams false only this standard
            // entry gets it, e.g. the resource label followed by " (&G)".
            if (!_isTeams) subMenuName += " (&G)";

            foreach (var ext in SupportedExtensions)
            {
                _contextMenuService.RegisterApp(ext, ContextMenuAppNameStandard, subMenuName, exePath, command);
            }
        }

        private void RegisterTeamsToContextMenu()
        {
            var exePath = Path.Combine(_appDir, ExeFileNameTeams);
            if (!File.Exists(exePath)) return;

            var command = ('"' + exePath + "\" \"%1\"");
            var subMenuName = Resources.ContextSendToVelretraTeams;
            // Mirrors the standard method with the flag inverted, so at most one of the two
            // entries carries the G access key.
            if (_isTeams) subMenuName += " (&G)";

            foreach (var ext in SupportedExtensions)
            {
                _contextMenuService.RegisterApp(ext, ContextMenuAppNameTeams, subMenuName, exePath, command);
            }
        }
    }
}
