/*
 * A user control card that exposes dichotic listening test data as a bindable dependency property,
 * with its visuals loaded from XAML markup by InitializeComponent.
 */
using QuadeLia.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views.UserProgress.Cards
{
    public sealed partial class DLTSimulatorCard : UserControl
    {
        /// <summary>
        /// Defaults to null, so the card holds no test data until a binding or caller sets it.
        /// </summary>
        public static readonly DependencyProperty DLTTestDataProperty =
            DependencyProperty.Register(nameof(DLTTestData), typeof(DichoticListeningTestData), typeof(DLTSimulatorCard), new PropertyMetadata(null));

        public DichoticListeningTestData? DLTTestData
        {
            get => (DichoticListeningTestData?)GetValue(DLTTestDataProperty);
            set => SetValue(DLTTestDataProperty, value);
        }

        public DLTSimulatorCard()
        {
            InitializeComponent();
        }
    }
}
