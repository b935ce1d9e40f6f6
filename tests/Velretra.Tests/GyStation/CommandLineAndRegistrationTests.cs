using System.IO;
using Microsoft.Win32;
using Velretra.GyStation.Infrastructure.Service;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.UI.App;
using Xunit;

namespace Velretra.Tests.GyStation;

public class CommandLineAndRegistrationTests
{
    [Theory]
    [InlineData(new string[0], LaunchMode.Normal, "")]
    [InlineData(new[] { "/option" }, LaunchMode.Option, "")]
    [InlineData(new[] { "/start_resident" }, LaunchMode.StartResident, "")]
    [InlineData(new[] { "/balloon", "{}" }, LaunchMode.Balloon, "{}")]
    [InlineData(new[] { "/context_menu_on" }, LaunchMode.ContextMenuOn, "")]
    [InlineData(new[] { "/context_menu_off" }, LaunchMode.ContextMenuOff, "")]
    [InlineData(new[] { "/register_custom_scheme_url" }, LaunchMode.RegisterCustomSchemeUrl, "")]
    [InlineData(new[] { "/unregister_custom_scheme_url" }, LaunchMode.UnregisterCustomSchemeUrl, "")]
    [InlineData(new[] { "/upload_file", "C:\\a b.png" }, LaunchMode.UploadFile, "C:\\a b.png")]
    [InlineData(new[] { "/upload_file_teams", "C:\\a.png" }, LaunchMode.UploadFileTeams, "C:\\a.png")]
    [InlineData(new[] { "/screen_launcher", "42" }, LaunchMode.ScreenLauncher, "42")]
    [InlineData(new[] { "/append_capture_history", "{\"Width\":1}" }, LaunchMode.AppendCaptureHistory, "{\"Width\":1}")]
    public void EachSwitchGivesItsLaunchMode(string[] args, LaunchMode mode, string arguments)
    {
        var option = LaunchOption.Parse(args);

        Assert.Equal(mode, option.LaunchMode);
        // The remaining arguments are compared joined by single spaces, so a switch with no
        // payload gives the same "" as an empty argument list.
        Assert.Equal(arguments, string.Join(" ", option.Arguments));
    }

    [Fact]
    public void BalloonMessageIsReadFromTheSendersJson()
    {
        var message = BalloonMessage.Parse("{\"Title\":\"Velretra\",\"Content\":\"Copied\",\"Url\":\"https://velretra.example/1\",\"FilePath\":\"/tmp/a.png\",\"IsTeams\":true,\"Option\":\"draw\"}");

        Assert.Equal(("Velretra", "Copied", "https://velretra.example/1", "/tmp/a.png", true, "draw"),
            (message.Title, message.Content, message.Url, message.FilePath, message.IsTeams, message.Option));
        // Empty or malformed input gives null rather than throwing.
        Assert.Null(BalloonMessage.Parse(""));
        Assert.Null(BalloonMessage.Parse("not json"));
    }

    [Fact]
    public void RegistrarsWriteAndRemoveTheStartupEntryMenusAndSchemes()
    {
        // The folder holds both the standard and the Teams program, and the registrar is built
        // with isTeams: true. The assertions show the startup entry and the URL scheme pointing at
        // GyStation.exe, while the context menu command points at VelretraTeams.exe.
        using var dir = new AppDir(AppRegistrar.ExeFileNameStandard, AppRegistrar.ExeFileNameTeams);
        var startup = new StartupService();
        var menus = new ContextMenuService();
        var registrar = new AppRegistrar(menus, startup, dir, isTeams: true);
        var schemes = new CustomUrlSchemeRegistrar(dir);
        var station = Path.Combine(dir.GetAssemblyContainingDirectory(), "GyStation.exe");
        var teams = Path.Combine(dir.GetAssemblyContainingDirectory(), "VelretraTeams.exe");
        try
        {
            registrar.RegisterToStartupApps();
            Assert.True(startup.IsAppRegistered("Velretra", station));
            registrar.RegisterToContextMenu();
            Assert.True(registrar.IsRegisteredToContextMenu());
            // Both the exe path and %1 are quoted, so paths with spaces reach the program as one
            // argument each.
            Assert.Equal($"\"{teams}\" \"%1\"", Value(@"SystemFileAssociations\.webp\shell\VelretraTeams\command"));
            Assert.Equal("Upload to Velretra Teams (&G)", Value(@"SystemFileAssociations\.webp\shell\VelretraTeams"));
            schemes.RegisterGyStation();
            Assert.Equal($"\"{station}\" \"%1\"", Value(@"gystation\shell\open\command"));

            registrar.UnregisterFromStartupApps();
            registrar.UnregisterFromContextMenu();
            schemes.UnregisterGyStation();
            Assert.False(startup.IsAppRegistered("Velretra", station));
            Assert.False(registrar.IsRegisteredToContextMenu());
            Assert.Null(Value(@"gystation\shell\open\command"));

            // An entry in the layout of earlier versions is found and removed too.
            Registry.CurrentUser.CreateSubKey(@"Software\Classes\image\shell\Velretra").Dispose();
            Assert.True(registrar.IsRegisteredToContextMenu());
            registrar.UnregisterFromContextMenu();
            Assert.False(registrar.IsRegisteredToContextMenu());
        }
        finally
        {
            // These calls repeat the unregistrations so a failed assertion leaves no entries in
            // the current user's hive. They must therefore succeed when nothing is registered.
            registrar.UnregisterFromStartupApps();
            registrar.UnregisterFromContextMenu();
            schemes.UnregisterGyStation();
        }
    }

    /// <summary>
    /// Reads the default (unnamed) value of a key under HKCU\Software\Classes. Returns null when
    /// the key does not exist.
    /// </summary>
    private static object Value(string classesKey)
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + classesKey);
        return key?.GetValue("");
    }
}
