/*
 * Ties a tray icon and its context menu to AppViewModel, and opens the windows the view model's
 * events ask for. Bind copies each reactive view-model value onto the icon or a menu item and
 * sends clicks back to the view model's handlers. Notify can run before Bind: balloons still show,
 * but their clicks reach the view model only once Bind has set _viewModel. Only the URL of the
 * latest balloon is kept, and it is what a click reports.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.Service;
using Velretra.GyStation.Properties;
using Velretra.GyStation.UI.ScreenLauncher;
using Velretra.GyStation.UI.Upload;
using Velretra.Messaging;
using Velretra.UI.Common;

namespace Velretra.GyStation.UI.App
{
    /// <summary>
    /// The tray icon AppViewModel is bound to, with its menu; the notification service's balloons,
    /// shown on that icon; and the windows the view model's events open. It is created before the
    /// services that show balloons and bound to the view model once that exists.
    /// </summary>
    public class AppView : INotificationService, IDisposable
    {
        /// <summary>
        /// The menu strip is created together with the icon, so AddMenuItem can append to it; items
        /// appear in the order Bind adds them.
        /// </summary>
        private readonly NotifyIcon _notifyIcon = new NotifyIcon { ContextMenuStrip = new ContextMenuStrip() };
        private AppViewModel _viewModel;
        private Func<string, LaunchOrigin, ScreenLauncherViewModel> _createScreenLauncherViewModel;
        private ISettingStore _settingStore;
        /// <summary>
        /// Each Notify overwrites this field, and a balloon click reads it.
        /// </summary>
        private string _balloonClickUrl;
        /// <summary>
        /// Created on the first request and kept, so later requests show the same window again.
        /// </summary>
        private ScreenLauncherWindow _tasktrayScreenLauncherWindow;
        /// <summary>
        /// Non-null only while an uploader window is open; its Closed handler sets it back to null.
        /// </summary>
        private UploaderView _uploaderView;
        /// <summary>
        /// The child process that shows the screen-edge launcher, or null while the launcher is
        /// hidden.
        /// </summary>
        private Process _screenLauncherProcess;

        public AppView()
        {
            // The null-conditional call makes a click on a balloon shown before Bind do nothing.
            _notifyIcon.BalloonTipClicked += (_, __) => _viewModel?.OnNotificationClick(_balloonClickUrl);
        }

        public void Notify(string title, string content, Icon icon, string clickUrl)
        {
            // A balloon has no icon of its own here: it shows the tray icon, the variant's icon.
            _balloonClickUrl = clickUrl;
            // 3000 is the display timeout in milliseconds.
            _notifyIcon.ShowBalloonTip(3000, title, content, ToolTipIcon.None);
        }

        /// <summary>
        /// Call once: each call subscribes again and appends a further full set of menu items and
        /// event handlers.
        /// </summary>
        public void Bind(AppViewModel viewModel, Func<string, LaunchOrigin, ScreenLauncherViewModel> createScreenLauncherViewModel, ISettingStore settingStore)
        {
            _viewModel = viewModel;
            _createScreenLauncherViewModel = createScreenLauncherViewModel;
            _settingStore = settingStore;

            viewModel.NotifyIconTitle.Subscribe(title => _notifyIcon.Text = title);
            viewModel.IconForNotifyIcon.Subscribe(icon => _notifyIcon.Icon = icon);
            viewModel.IsNotifyIconVisible.Subscribe(visible => _notifyIcon.Visible = visible);
            _notifyIcon.MouseClick += (_, e) =>
            {
                // Left and right clicks go to separate handlers; clicks with any other button do
                // nothing.
                if (e.Button == MouseButtons.Left) viewModel.OnTasktrayIconClick();
                if (e.Button == MouseButtons.Right) viewModel.OnTasktrayIconRightClick();
            };

            AddMenuItem("Capture image", viewModel.OnTasktrayCaptureImageClick);
            AddMenuItem("Capture video", viewModel.OnTasktrayCaptureGifClick);
            AddMenuItem("Instant Replay", viewModel.OnTasktrayCaptureInstantReplayClick);
            AddMenuItem("My captures", viewModel.OnTasktrayMyImagesClick);
            _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            // The two variant entries work as a pair: they are shown and hidden together, and each
            // check mark follows its own view-model value.
            var personal = AddMenuItem(Resources.TasktrayToolTipStandard, () => viewModel.UpdateDefaultVariant(false));
            var teams = AddMenuItem(Resources.TasktrayToolTipTeams, () => viewModel.UpdateDefaultVariant(true));
            // The chained assignment sets Visible on both entries from the one value.
            viewModel.IsDefaultVariantSelectorVisible.Subscribe(visible => personal.Visible = teams.Visible = visible);
            viewModel.IsDefaultVariantPersonalSelected.Subscribe(selected => personal.Checked = selected);
            viewModel.IsDefaultVariantTeamsSelected.Subscribe(selected => teams.Checked = selected);
            AddMenuItem("Settings", viewModel.OnTasktraySettingsClick);
            AddMenuItem("Help", viewModel.OnTasktrayHelpClick);
            AddMenuItem("Exit", viewModel.OnTasktrayExitClick);

            viewModel.ShowScreenLauncherWindowEvent += (_, __) => ShowScreenLauncherWindow();
            viewModel.ShowTasktrayScreenLauncherWindowEvent += (_, __) => ShowTasktrayScreenLauncherWindow();
            // Every visibility change restarts the child process; see UpdateScreenLauncherProcess.
            viewModel.ScreenLauncherVisibilityUpdatedEvent += (_, e) => UpdateScreenLauncherProcess(e.IsVisible);
            // Both start events show the Start and Settings buttons; the shortcut-key notice shows
            // only its message.
            viewModel.StartVelretraReplayNotificationEvent += (_, e) => ShowReplayNotification(e, true);
            viewModel.StartVelretraReplayNotificationViaShortcutKeyPressedEvent += (_, e) => ShowReplayNotification(e, true);
            viewModel.VelretraReplayShortcutKeyNotificationEvent += (_, e) => ShowReplayNotification(e, false);
            viewModel.UploaderViewModel.IsUploading.Subscribe(uploading =>
            {
                // The null check stops repeated true values from opening a second uploader window.
                if (uploading && _uploaderView == null)
                {
                    _uploaderView = new UploaderView(viewModel.UploaderViewModel);
                    // Clearing the field on close, including a close by the user, lets the next
                    // upload open a new window.
                    _uploaderView.Closed += (_, __) => _uploaderView = null;
                    _uploaderView.Show();
                }
                if (!uploading)
                {
                    // Close raises Closed, which clears _uploaderView.
                    _uploaderView?.Close();
                }
            });
        }

        private ToolStripMenuItem AddMenuItem(string text, Action onClick)
        {
            var item = new ToolStripMenuItem(text);
            // The closure calls the handler that was passed in; the item is returned so callers
            // can bind its Visible or Checked state.
            item.Click += (_, __) => onClick();
            _notifyIcon.ContextMenuStrip.Items.Add(item);
            return item;
        }

        private void ShowReplayNotification(AppViewModel.MessageEventArgs e, bool withButtons)
        {
            new GameNotificationWindow(new GameNotificationWindow.NotificationData
            {
                Message = e.Message,
                IsTeams = e.IsTeams,
                PrimaryButtonLabel = withButtons ? "Start" : null,
                SecondaryButtonLabel = withButtons ? "Settings" : null,
                PrimaryButtonClickHandler = _viewModel.OnStartVelretraReplayNotificationLaunchClick,
                SecondaryButtonClickHandler = _viewModel.OnStartVelretraReplayNotificationOptionClick,
            }).Show();
        }

        /// <summary>
        /// The screen-edge launcher runs in a child GyStation (ScreenLauncher mode), which ends with
        /// this process. Each update ends the running one and, when visible, starts another, so it
        /// takes the current location and display layout.
        /// </summary>
        private void UpdateScreenLauncherProcess(bool visible)
        {
            // HasExited is checked first, so Kill is called only on a process that is still
            // running.
            if (_screenLauncherProcess != null && !_screenLauncherProcess.HasExited)
            {
                _screenLauncherProcess.Kill();
            }
            using (var current = Process.GetCurrentProcess())
            {
                // The child runs this same executable with its own id, e.g. "/screen_launcher
                // 4120" for id 4120; when hidden, the field becomes null and no child is started.
                _screenLauncherProcess = visible ? Process.Start(current.MainModule.FileName, $"/screen_launcher {current.Id}") : null;
            }
        }

        /// <summary>
        /// In the child: the edge of the screen under the cursor is covered, and the launcher opens
        /// there when the cursor reaches it and closes when the cursor leaves.
        /// </summary>
        private void ShowScreenLauncherWindow()
        {
            // An unset location falls back to the default one.
            var location = _settingStore.LoadScreenLauncherLocationSetting() ?? DefaultSetting.ScreenLauncherLocation;
            var launcher = new ScreenLauncherWindow(_createScreenLauncherViewModel(MessagingConstants.ServiceNameForScreenLauncher, LaunchOrigin.ScreenTopLauncher));
            var cover = new TaskbarCoverWindow();
            cover.Show();
            cover.MoveWindowCoveringScreenEdge(location);
            cover.MouseEnter += (_, __) =>
            {
                // The launcher is shown before it is placed, because its ActualWidth and
                // ActualHeight are needed for the placement and are 0 until layout.
                launcher.Show();
                var centreLeft = cover.Left + (cover.ActualWidth - launcher.ActualWidth) / 2;
                var centreTop = cover.Top + (cover.ActualHeight - launcher.ActualHeight) / 2;
                // Left and Right put the launcher against that side and centre it vertically; Top
                // and Bottom put it against that edge and centre it horizontally. E.g. Right with
                // cover Left 1900, cover width 20 and launcher width 400 gives Left = 1900 + 20 −
                // 400 = 1520.
                launcher.Left = location == ScreenLauncherLocationSetting.Left ? cover.Left
                    : location == ScreenLauncherLocationSetting.Right ? cover.Left + cover.ActualWidth - launcher.ActualWidth : centreLeft;
                launcher.Top = location == ScreenLauncherLocationSetting.Top ? cover.Top
                    : location == ScreenLauncherLocationSetting.Bottom ? cover.Top + cover.ActualHeight - launcher.ActualHeight : centreTop;
            };
            // Only the launcher hides itself; the cover keeps its MouseEnter handler, so the next
            // time the cursor enters the cover the launcher shows again.
            launcher.MouseLeave += (_, __) => launcher.Hide();
        }

        /// <summary>
        /// Beside the task tray, in the corner of the work area.
        /// </summary>
        private void ShowTasktrayScreenLauncherWindow()
        {
            _tasktrayScreenLauncherWindow ??= new ScreenLauncherWindow(_createScreenLauncherViewModel(MessagingConstants.ServiceNameForTasktrayScreenLauncher, LaunchOrigin.TaskTray));
            _tasktrayScreenLauncherWindow.Show();
            // The window is placed in the bottom-right corner of the work area: e.g. Right 1920
            // and a window width 360 give Left 1560.
            var workArea = System.Windows.SystemParameters.WorkArea;
            _tasktrayScreenLauncherWindow.Left = workArea.Right - _tasktrayScreenLauncherWindow.ActualWidth;
            _tasktrayScreenLauncherWindow.Top = workArea.Bottom - _tasktrayScreenLauncherWindow.ActualHeight;
            _tasktrayScreenLauncherWindow.Activate();
        }

        public void Dispose()
        {
            _notifyIcon.Dispose();
        }
    }
}
