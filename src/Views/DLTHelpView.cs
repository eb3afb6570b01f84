/*
 * A WinUI user control that builds its XAML content, then hands itself to an image-source service.
 */
namespace QuadeLia.Views
{
    public sealed partial class DLTHelpView : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public DLTHelpView()
        {
            this.InitializeComponent();
            // Called after InitializeComponent so that the XAML-built elements already exist when
            // the service receives the control.
            global::QuadeLia.Services.PbmEncryptedImageService.ApplyEncryptedSources(this);
        }
    }
}
