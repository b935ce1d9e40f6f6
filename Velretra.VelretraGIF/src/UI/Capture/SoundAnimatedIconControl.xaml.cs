using System;
using System.Collections.Generic;
using System.Windows;
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// A sound's icon: animated while the sound is recorded, marked when it cannot be.
    /// </summary>
    public partial class SoundAnimatedIconControl
    {
        public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(nameof(Level), typeof(SoundLevel),
            typeof(SoundAnimatedIconControl), new PropertyMetadata(null, (d, _) => ((SoundAnimatedIconControl)d).Update()));

        private static readonly List<string> IconPathsForSoundEnabled = new List<string> { "/Resources/sound-1.png", "/Resources/sound-2.png", "/Resources/sound-3.png" };
        private const string IconPathForSoundDisabled = "/Resources/sound-off.png";

        private readonly SoundAnimatedIconControlViewModel _viewModel = new SoundAnimatedIconControlViewModel();

        public SoundAnimatedIconControl()
        {
            InitializeComponent();
            // The control's own DataContext stays its parent's, which the Level binding reads.
            Root.DataContext = _viewModel;
            Update();
            Unloaded += (_, _) => _viewModel.Dispose();
        }

        /// <summary>
        /// Null (not known yet) shows the sound as off.
        /// </summary>
        public SoundLevel Level
        {
            get => (SoundLevel)GetValue(LevelProperty);
            set => SetValue(LevelProperty, value);
        }

        /// <summary>
        /// A sound that cannot be recorded tells why instead of turning on.
        /// </summary>
        public void ToggleOrShowError(Action toggle, string title)
        {
            if (_viewModel.ShouldDisplayError(out var error))
                MessageBox.Show(error.Message, title);
            else
                toggle();
        }

        private void Update() => _viewModel.Update(IconPathsForSoundEnabled, IconPathForSoundDisabled, Level ?? SoundLevel.Disabled.Instance);
    }
}
