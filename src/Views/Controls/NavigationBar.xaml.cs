/*
 * Displays a title with an optional left and right button, each button configured by its own
 * visibility flag, text and command. Every setting is a registered dependency property with a
 * plain property that only calls GetValue or SetValue, so values can be set or bound from markup.
 * By default the title and button texts are empty strings, both buttons are hidden and neither has
 * a command.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views.Controls;

public sealed partial class NavigationBar : UserControl
{
	public NavigationBar()
	{
		// Loads the control's markup; it must run before any named element of the control is used.
		InitializeComponent();
	}

	/// <summary>
	/// The default is an empty string, so a title that was never set reads as "" rather than null.
	/// </summary>
	public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title),
            typeof(string), typeof(NavigationBar),
            new PropertyMetadata(string.Empty));

	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	/// <summary>
	/// Defaults to false, so the left button stays hidden until a consumer sets this to true.
	/// </summary>
	public static readonly DependencyProperty IsLeftButtonVisibleProperty =
        DependencyProperty.Register(nameof(IsLeftButtonVisible),
            typeof(bool), typeof(NavigationBar),
            new PropertyMetadata(false));

	public bool IsLeftButtonVisible
	{
		get => (bool)GetValue(IsLeftButtonVisibleProperty);
		set => SetValue(IsLeftButtonVisibleProperty, value);
	}

	public static readonly DependencyProperty LeftButtonTextProperty =
        DependencyProperty.Register(nameof(LeftButtonText),
            typeof(string), typeof(NavigationBar),
            new PropertyMetadata(string.Empty));

	public string LeftButtonText
	{
		get => (string)GetValue(LeftButtonTextProperty);
		set => SetValue(LeftButtonTextProperty, value);
	}

	/// <summary>
	/// The default is null because a button need not have a command; the property type is therefore
	/// nullable.
	/// </summary>
	public static readonly DependencyProperty LeftButtonCommandProperty =
        DependencyProperty.Register(nameof(LeftButtonCommand),
            typeof(ICommand), typeof(NavigationBar),
            new PropertyMetadata(null));

	public ICommand? LeftButtonCommand
	{
        // The cast is nullable, so an unset command reads as null instead of throwing.
        get => (ICommand?)GetValue(LeftButtonCommandProperty);
        set => SetValue(LeftButtonCommandProperty, value);
    }

    /// <summary>
    /// Like the left button, this one is hidden by default.
    /// </summary>
    public static readonly DependencyProperty IsRightButtonVisibleProperty =
        DependencyProperty.Register(nameof(IsRightButtonVisible),
            typeof(bool), typeof(NavigationBar),
            new PropertyMetadata(false));

    public bool IsRightButtonVisible
    {
        get => (bool)GetValue(IsRightButtonVisibleProperty);
        set => SetValue(IsRightButtonVisibleProperty, value);
    }

    public static readonly DependencyProperty RightButtonTextProperty =
        DependencyProperty.Register(nameof(RightButtonText),
            typeof(string), typeof(NavigationBar),
            new PropertyMetadata(string.Empty));

    public string RightButtonText
    {
        get => (string)GetValue(RightButtonTextProperty);
        set => SetValue(RightButtonTextProperty, value);
    }

    /// <summary>
    /// Defaults to null, so the right button runs no command until one is assigned.
    /// </summary>
    public static readonly DependencyProperty RightButtonCommandProperty =
        DependencyProperty.Register(nameof(RightButtonCommand),
            typeof(ICommand), typeof(NavigationBar),
            new PropertyMetadata(null));

    public ICommand? RightButtonCommand
    {
        get => (ICommand?)GetValue(RightButtonCommandProperty);
        set => SetValue(RightButtonCommandProperty, value);
    }
}
