using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views.UserProgress.Cards;

/// <summary>
/// Reusable card that renders the title, date and list of <see cref="QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTProgressBox"/>
/// items for a single ACT simulator run. Drop one of these into any page and set the
/// <see cref="Card"/> dependency property to show the run.
/// </summary>
public sealed partial class ACTSimulatorCard : UserControl
{
    /// <summary>
    /// Default is null, so until the host page sets Card the x:Bind paths in the XAML see no run
    /// and the title, date and boxes stay empty.
    /// </summary>
    public static readonly DependencyProperty CardProperty =
        DependencyProperty.Register(
            nameof(Card),
            typeof(Views.Tests.PBM.ACTSimulator.Engine.ACTProgressCard),
            typeof(ACTSimulatorCard),
            new PropertyMetadata(null));

    public QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTProgressCard Card
    {
        get => (Views.Tests.PBM.ACTSimulator.Engine.ACTProgressCard)GetValue(CardProperty);
        // Setting through SetValue lets the OneWay x:Bind bindings refresh when a new run is
        // assigned.
        set => SetValue(CardProperty, value);
    }

    public ACTSimulatorCard()
    {
        InitializeComponent();
    }
}
