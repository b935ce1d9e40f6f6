/*
 * Translates between the capture model's RecordingState and RecorderControl.State in both
 * directions, so a WPF binding can link the two. Each of the six members named in a switch maps to
 * its same-named partner, and any other value ends in an ArgumentOutOfRangeException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Velretra.VelretraGIF.UI.Capture;
using RecState = Velretra.VelretraGIF.UI.Capture.RecordingState;
using CtrlState = Velretra.VelretraGIF.UI.Capture.RecorderControl.State;

namespace Velretra.VelretraGIF.UI.Converters
{
    [ValueConversion(typeof(RecordingState), typeof(RecorderControl.State))]
    public class RecordingStateConverter : IValueConverter
    {
        #region IValueConverter Implement

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast fails with an exception for null or a value of an unrelated type,
            // before any switch case runs.
            RecordingState state = (RecordingState)value;
            switch (state)
            {
                case RecState.BeforeRecording:
                    return CtrlState.BeforeRecording;
                case RecState.Recording:
                    return CtrlState.Recording;
                case RecState.Pausing:
                    return CtrlState.Pausing;
                case RecState.Paused:
                    return CtrlState.Paused;
                case RecState.Cancelling:
                    return CtrlState.Cancelling;
                case RecState.Restarting:
                    return CtrlState.Restarting;
            }

            // Reached by any value outside the six cases, so a state added to either enum needs a
            // matching case here and in ConvertBack.
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            CtrlState state = (CtrlState)value;
            switch (state)
            {
                case CtrlState.BeforeRecording:
                    return RecState.BeforeRecording;
                case CtrlState.Recording:
                    return RecState.Recording;
                case CtrlState.Pausing:
                    return RecState.Pausing;
                case CtrlState.Paused:
                    return RecState.Paused;
                case CtrlState.Cancelling:
                    return RecState.Cancelling;
                case CtrlState.Restarting:
                    return RecState.Restarting;
            }

            throw new ArgumentOutOfRangeException(nameof(value));
        }

        #endregion
    }
}
