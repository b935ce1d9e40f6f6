namespace Velretra.GyStation.UI.Upload
{
    /// <summary>
    /// The progress of the uploads, shown while the uploader is uploading.
    /// </summary>
    public partial class UploaderView
    {
        public UploaderView(UploaderViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
