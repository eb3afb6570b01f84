/*
 * Builds the help view from its markup, then passes the finished control to
 * PbmEncryptedImageService.ApplyEncryptedSources, after its elements exist.
 */
using QuadeLia.Services;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace QuadeLia.Views
{
    public sealed partial class TIHelpView : UserControl
    {
        public TIHelpView()
        {
            InitializeComponent();

            PbmEncryptedImageService.ApplyEncryptedSources(this);
        }
    }
}
