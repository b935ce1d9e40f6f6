/*
 * Two XAML behaviors attach to WPF controls through Microsoft.Xaml.Behaviors: one opens a
 * hyperlink's target outside the app, the other restricts a TextBox to digit input. Each
 * subscribes its handlers in OnAttached and removes the same handlers in OnDetaching, so a
 * detached control keeps no reference to the behavior.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Xaml.Behaviors;

namespace Velretra.GyStation.UI.Behaviors
{
    /// <summary>
    /// HyperlinkをクリックしたときにWebブラウザを開くようにするビヘイビア
    /// </summary>
    public class HyperlinkOpenUrlBehavior : Behavior<Hyperlink>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            this.AssociatedObject.RequestNavigate += HandleRequestNavigate;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            this.AssociatedObject.RequestNavigate -= HandleRequestNavigate;
        }

        private void HandleRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Starts a process for the absolute URI and disposes the returned Process object
                // at once; any failure to launch is swallowed, so a bad link simply does nothing
                // visible.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)).Dispose();
            }
            catch (Exception)
            {
                // ignored
            }

            // Set even after a failed launch so the Hyperlink does not attempt its own navigation.
            e.Handled = true;
        }
    }

    /// <summary>
    /// TextBoxを数値のみ入力できるようにするビヘイビア
    /// https://social.msdn.microsoft.com/Forums/en-US/b1e0aa98-8651-48c6-82a7-e95d7f681427/wpf-textbox-which-only-accepts-numberswith-up-down-arrows?forum=wpf
    /// </summary>
    public class TextBoxNumberOnlyBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.PreviewTextInput += PreviewTextInputHandler;
            DataObject.AddPastingHandler(AssociatedObject, PastingHandler);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            AssociatedObject.PreviewTextInput -= PreviewTextInputHandler;
            DataObject.RemovePastingHandler(AssociatedObject, PastingHandler);
        }

        private void PreviewTextInputHandler(object sender, TextCompositionEventArgs e)
        {
            // Blocks each typed chunk unless it is entirely digits; only inserted text is checked,
            // so deleting characters can still leave the box empty.
            e.Handled = !ValidateText(e.Text);
        }

        private void PastingHandler(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes without a text format are cancelled outright, and text pastes are cancelled
            // as a whole when any character fails, e.g. "12a" or "-5".
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                var text = Convert.ToString(e.DataObject.GetData(DataFormats.Text), CultureInfo.CurrentCulture);

                if (!ValidateText(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private bool ValidateText(string text)
        {
            // Anchored match of one or more digits 0-9: an empty string fails, and so do signs,
            // decimal points and spaces.
            return new Regex("^[0-9]+$", RegexOptions.IgnoreCase).IsMatch(text);
        }
    }
}
