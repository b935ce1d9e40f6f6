namespace Velretra.GyStation.Model.Service
{
    /// <summary>
    /// Explorer's context menu entries for a file extension (or the "image" file type). The Old
    /// methods act on the layout earlier versions wrote.
    /// </summary>
    public interface IContextMenuService
    {
        void RegisterApp(string ext, string appName, string subMenuName, string exePath, string command);
        void UnregisterApp(string ext, string appName);
        void UnregisterAppOld(string ext, string appName);
        bool IsAppRegistered(string ext, string appName);
        bool IsAppRegisteredOld(string ext, string appName);
    }
}
