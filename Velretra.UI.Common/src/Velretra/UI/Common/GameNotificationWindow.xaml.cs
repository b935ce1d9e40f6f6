/*
 * A toast-style window shows a message with zero, one or two buttons near the top-right of the
 * primary screen's work area, then fades in, waits, fades out and closes. The constructor fills
 * the controls from NotificationData and starts the timed close. Loaded reads the device-to-DIP
 * scale, positions the window and starts the fade-in. OnSourceInitialized makes the native window
 * non-activating so that showing it does not take focus. A click on either button or a mouse press
 * on the root grid runs the matching handler and closes the window at once.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace Velretra.UI.Common;

public partial class GameNotificationWindow
{
    private const int GwlExstyle = -20;
    private const int WsExNoactivate = 0x08000000; // 通知ウィンドウがアクティブ化されないようにするスタイルの定義

    private readonly NotificationData? _notificationData;

    /// <summary>
    /// This wait happens twice: before the display duration starts and again after the fade-out
    /// begins. The total lifetime is 1.8 s + DisplayDuration + 1.8 s, which is 6.6 s with the
    /// default of 3 s.
    /// </summary>
    private static readonly TimeSpan AnimationDuration = TimeSpan.FromMilliseconds(1800);

    /// <summary>
    /// With null data the window keeps its XAML defaults and never schedules its own close.
    /// </summary>
    public GameNotificationWindow() : this(null)
    {
    }

    /// <summary>
    /// The defaults of 1.0 leave device pixels unscaled if the scale cannot be read on load.
    /// </summary>
    private double _deviceToDipScaleX = 1.0; // 各系のデバイスピクセル幅から 1dip に対するデバイスピクセル数の逆数を取得
    private double _deviceToDipScaleY = 1.0; // 各系のデバイスピクセル高さから 1dip に対するデバイスピクセル数の逆数を取得

    public GameNotificationWindow(NotificationData? data)
    {
        InitializeComponent();

        _notificationData = data;
        if (data == null)
        {
            return;
        }

        MessageText.Text = data.Message ?? "";

        // Only the case of a primary button without a secondary one changes the layout, so that
        // the primary button spans both rows. A label for the secondary button alone keeps both
        // buttons visible, with an empty primary.
        if ((data.PrimaryButtonLabel == null) && (data.SecondaryButtonLabel == null))
        {
            ButtonsGrid.Visibility = Visibility.Collapsed;
        }
        else if ((data.PrimaryButtonLabel != null) && (data.SecondaryButtonLabel == null))
        {
            ButtonSecondary.Visibility = Visibility.Collapsed;
            Grid.SetRowSpan(ButtonPrimary, 2);
        }

        ButtonPrimary.Content = data.PrimaryButtonLabel ?? "";
        ButtonSecondary.Content = data.SecondaryButtonLabel ?? "";

        ButtonPrimary.Click += (_, _) =>
        {
            data.PrimaryButtonClickHandler?.Invoke();
            Close();
        };

        ButtonSecondary.Click += (_, _) =>
        {
            data.SecondaryButtonClickHandler?.Invoke();
            Close();
        };

        // A press of any mouse button on the root grid runs the notification handler and closes
        // the window.
        RootGrid.MouseDown += (_, _) =>
        {
            data.NotificationClickHandler?.Invoke();
            Close();
        };

        if (data.IsTeams)
        {
            StandardIcon.Visibility = Visibility.Hidden;
            TeamsIcon.Visibility = Visibility.Visible;
        }
        else
        {
            StandardIcon.Visibility = Visibility.Visible;
            TeamsIcon.Visibility = Visibility.Hidden;
        }

        // The close is not awaited: the constructor returns at once, and the close runs later on
        // the UI context.
        SleepAndClose(data.DisplayDuration);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var helper = new WindowInteropHelper(this);

        // ORs the no-activate bit into the current extended style so the other bits are kept. This
        // needs the native handle, which exists once the source is initialized.
        NativeMethods.SetWindowLong(helper.Handle, GwlExstyle,
            new IntPtr(NativeMethods.GetWindowLong(helper.Handle, GwlExstyle).ToInt64() | WsExNoactivate));
    }

    private async void SleepAndClose(TimeSpan sleepDuration)
    {
        await Task.Delay(AnimationDuration);
        await Task.Delay(sleepDuration);
        AnimateClose();
    }

    private void GameNotificationWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var present = PresentationSource.FromVisual(this);
            // M11 and M22 convert device pixels to DIPs. At 150% scaling they are about 0.667, so
            // a work-area right edge of 1920 px becomes 1280 DIP. Any failure is swallowed, and
            // the 1.0 defaults remain.
            _deviceToDipScaleX = present!.CompositionTarget!.TransformFromDevice.M11;
            _deviceToDipScaleY = present.CompositionTarget.TransformFromDevice.M22;
        }
        catch (Exception)
        {
        }

        MoveToRightTop();

        // 表示アニメーションしてからタイマーでクローズしています。
        BeginStoryboard((Storyboard)FindResource("FadeInAnimation"));
    }

    private async void AnimateClose()
    {
        BeginStoryboard((Storyboard)FindResource("FadeOutAnimation"));
        await Task.Delay(AnimationDuration);

        Close();
    }

    private void MoveToRightTop()
    {
        var workArea = Screen.PrimaryScreen.WorkingArea;
        var right = DeviceToDipX(workArea.Right);
        var top = DeviceToDipY(workArea.Top);

        // Places the window 10 DIP in from the work area's right edge and 30 DIP below its top.
        Left = right - Width - 10;
        Top = top + 30;
    }

    private double DeviceToDipX(int devicePixelX)
    {
        return _deviceToDipScaleX * devicePixelX;
    }

    private double DeviceToDipY(int devicePixelY)
    {
        return _deviceToDipScaleY * devicePixelY;
    }

    private static class NativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLongPtr32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        internal static IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            // Four-byte pointers mean a 32-bit process, where user32 exports only SetWindowLong. A
            // 64-bit process uses SetWindowLongPtr.
            return IntPtr.Size == 4
                ? SetWindowLongPtr32(hWnd, nIndex, dwNewLong)
                : SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
        }

        internal static IntPtr GetWindowLong(IntPtr hWnd, int nIndex)
        {
            return IntPtr.Size == 4
                ? GetWindowLongPtr32(hWnd, nIndex)
                : GetWindowLongPtr64(hWnd, nIndex);
        }
    }

    public class NotificationData
    {
        public string? Message { get; set; }
        public string? PrimaryButtonLabel { get; set; }
        public string? SecondaryButtonLabel { get; set; }

        public Action? PrimaryButtonClickHandler { get; set; }

        public Action? SecondaryButtonClickHandler { get; set; }

        public Action? NotificationClickHandler { get; set; }

        public bool IsTeams { get; set; }

        /// <summary>
        /// This is the time between the end of the fade-in and the start of the fade-out.
        /// </summary>
        public TimeSpan DisplayDuration { get; set; } = TimeSpan.FromSeconds(3);
    }
}
