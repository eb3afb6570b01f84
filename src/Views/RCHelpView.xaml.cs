using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace QuadeLia.Views
{
    /// <summary>
    /// RC Help/Guide view for the RC simulator.
    /// Provides instructions and guidelines for applicants.
    /// </summary>
    public sealed partial class RCHelpView : UserControl
    {
        public RCHelpView()
        {
            this.InitializeComponent();
            // Runs after InitializeComponent so the named sections and images from the XAML exist
            // before their sources are applied.
            QuadeLia.Services.PbmEncryptedImageService.ApplyEncryptedSources(this);
        }
    }
}
