using System.Diagnostics;
using System.Windows.Navigation;

namespace Velretra.VelretraGIF.UI.Init
{
    /// <summary>
    /// Tells where to get the Media Feature Pack; its DataContext is the
    /// MediaFeaturePackInfoDialogViewModel. OK closes it.
    /// </summary>
    public partial class MediaFeaturePackInfoDialog
    {
        public MediaFeaturePackInfoDialog()
        {
            InitializeComponent();
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            using (Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }))
            {
            }
            e.Handled = true;
        }
    }
}
