namespace Velretra.GyStation.Model.Service
{
    /// <summary>
    /// The programs Windows starts when the user logs in.
    /// </summary>
    public interface IStartupService
    {
        void RegisterApp(string appName, string exePath);
        void UnregisterApp(string appName);
    }
}
