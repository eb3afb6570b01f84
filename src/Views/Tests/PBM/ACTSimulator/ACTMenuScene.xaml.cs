/*
 * Runs the simulator's main menu. The constructor fixes one profile, which is either the frozen
 * profile passed in or a fresh snapshot, and uses it for every time range and all help text. Each
 * setting chip writes to the shared settings and then redraws the whole menu through
 * ApplyModeAppearance. All input passes through CanAct or CanClick, which check the interactive
 * flag, the countdown, the help overlay, the report popup and a fresh-press check that is rearmed
 * whenever an overlay opens or closes. Tap to Start hands the chosen mode to the host, and in
 * Practice mode a countdown runs first and fires a second callback when it ends.
 */
using System;
using System.Globalization;
using Windows.System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using QuadeLia.Services;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Models;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Services;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Services;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator {

	// Main menu (act_menu_scene): practice settings chips, the start-mode toggle, TAP TO START, and
	// the Help, Report Errors, and Back buttons.
	public sealed partial class ACTMenuScene : UserControl, IACTScene {

		/// <summary>
		/// Shared prefix for the menu image paths; the item-types path spells the same prefix out
		/// inline.
		/// </summary>
		private const string MenuArt = "ms-appx:///Assets/PBM Assets/ACT Simulator/Menu/";

		private readonly Action onBackPressed;
		private readonly Action<Engine.ACTMode, ACTEffectiveProfile> onTapToStart;
		private readonly Action onPracticeCountdownFinished;
		private readonly ACTSettings settings = ACTSettings.Shared;
		private readonly SoundManager soundManager = SoundManager.Instance;

		private readonly ACTPulse tapPulse;
		private readonly ACTTimerCountdown countdown;
		/// <summary>
		/// Fixed at construction. Its Source decides the test channel, and its Values feed time
		/// limits and help text.
		/// </summary>
		private readonly ACTEffectiveProfile menuProfile;
		private readonly Engine.ACTProfile displayProfile;
		/// <summary>
		/// Loaded can fire again when the control is re-added to the tree, so this flag keeps
		/// MenuOpened to one report per scene.
		/// </summary>
		private bool menuOpenedReported;

		/// <summary>
		/// Cleared by Start, Back and TearDown and never set back to true in this class, so leaving
		/// the menu is one-way.
		/// </summary>
		private bool isInteractive = true;
		private readonly ACTWinFreshPress freshPress = new ACTWinFreshPress();
		private TIReportErrorsSuggestionsView reportPopup;

		public ACTMenuScene(Action onBackPressed, Action<Engine.ACTMode, ACTEffectiveProfile> onTapToStart, Action onPracticeCountdownFinished,
			ACTEffectiveProfile frozenProfile = null) {
			InitializeComponent();
			this.onBackPressed = onBackPressed;
			this.onTapToStart = onTapToStart;
			this.onPracticeCountdownFinished = onPracticeCountdownFinished;
			// A frozen profile from the caller takes precedence over a new snapshot.
			menuProfile = frozenProfile ?? ACTSaving.ProfileSnapshot();
			displayProfile = menuProfile.Values;
			IsTabStop = true;
			Loaded += OnLoaded;
			PreviewKeyDown += OnMenuPreviewKeyDown;
			// Starts the fresh-press window at construction, so presses that were already under
			// way are not taken as clicks.
			freshPress.Shown(ACTClock.NowMs);
			// The third argument is handledEventsToo, so a press start is still recorded after a
			// child button has marked the pointer event handled.
			AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => freshPress.PressStarted(ACTClock.NowMs)), true);
			tapPulse = new ACTPulse(TapToStartLabel);
			// Each tick writes the number invariantly, and the finish hides the overlay before
			// telling the host that the practice countdown is done.
			countdown = new ACTTimerCountdown(
				number => CountdownText.Text = number.ToString(CultureInfo.InvariantCulture),
				() => {
					CountdownOverlay.Visibility = Visibility.Collapsed;
					onPracticeCountdownFinished?.Invoke();
				});
			// The text, the fixed positions and the chip state are all set before the pulse
			// starts, so the first frame is complete.
			ApplyCopy();
			PlaceSettings();
			ApplyModeAppearance();
			tapPulse.Start();
		}

		private void OnLoaded(object sender, RoutedEventArgs e) {
			Focus(FocusState.Programmatic);
		PbmEncryptedImageService.ApplyEncryptedSources(this);
			// A menu that was left before it loaded is never reported as opened.
			if (!menuOpenedReported && isInteractive) {
				menuOpenedReported = true;
				ACTSaving.MenuOpened();
			}
		}

		private void ApplyCopy() {
			NavigationBackButton.Content = "Back";
			HelpBackButton.Content = "Back";
			ExamUpdateTitle.Text = "Exam Update";
			ExamUpdateBody.Text = "Test takers report this new section at the very end of the PBM since October 2026. NAMI has not published its name or scoring, and details may change. Learn the rule, not the pictures.";
			TapToStartLabel.Text = "Tap to Start!";
		}

		private void PlaceSettings() {
			// Left-column chips sit at x 100, and their rows step by 107 (162.5, 269.5, 376.5,
			// 483.5). The right column sits at x 1428.
			ACTBrush.Place(ModeChip, 100, 162.5);
			PlaceLabel(ModeLabel, ACTWinLayout.Menu.LeftLabel(162.5, 206.11111111111111));
			ACTBrush.Place(TypesChip, 100, 269.5);
			PlaceLabel(TypesLabel, ACTWinLayout.Menu.LeftLabel(269.5, 272.7777777777778));
			ACTBrush.Place(PlusChip, 100, 376.5);
			ACTBrush.Place(MinusChip, 100, 483.5);
			ACTBrush.Place(HintsChip, 1428, 162.5);
			PlaceLabel(HintsLabel, ACTWinLayout.Menu.RightLabel(162.5, 180.83333333333334));
			ACTBrush.Place(ExplainChip, 1428, 269.5);
			PlaceLabel(ExplainLabel, ACTWinLayout.Menu.RightLabel(269.5, 231.1111111111111));
			ACTBrush.Place(TimeBlock, 185, ACTWinLayout.Menu.TimeBlockTop);
		}

		/// <summary>
		/// Sizes the label image to the frame first, then places it at the frame's X and Y.
		/// </summary>
		private static void PlaceLabel(Image label, ACTWinRect frame) {
			label.Width = frame.W;
			label.Height = frame.H;
			ACTBrush.Place(label, frame.X, frame.Y);
		}

		private void ApplyModeAppearance() {
			// The practice time is read for the menu's own profile and channel, so the value shown
			// matches what the plus and minus chips change.
			ACTWinMenuDisplay display = ACTWinMenuDisplay.For(settings.Mode, settings.ItemTypes, settings.ShowHints, settings.ExplainAnswers,
				settings.PracticeTimeSeconds(displayProfile, MenuIsTestChannel), displayProfile);
			ModeChipImage.Source = PbmEncryptedImageService.CreateImageSource(MenuArt
				+ (display.ModeChip == Engine.ACTMode.Full ? "act_menu_scene_mode_full_image.png" : "act_menu_scene_mode_practice_image.png"));
			TypesChipImage.Source = PbmEncryptedImageService.CreateImageSource(
				"ms-appx:///Assets/PBM Assets/ACT Simulator/Menu/act_menu_scene_item_types_" + ACTRawValues.RawValue(display.TypesChip) + "_image.png");
			HintsChipImage.Source = PbmEncryptedImageService.CreateImageSource(
				MenuArt + (display.HintsOn ? "act_menu_scene_button_on_image.png" : "act_menu_scene_button_off_image.png"));
			ExplainChipImage.Source = PbmEncryptedImageService.CreateImageSource(
				MenuArt + (display.ExplainOn ? "act_menu_scene_button_on_image.png" : "act_menu_scene_button_off_image.png"));
			TimeValueText.Text = display.TimeValue;
			TimeCaptionText.Text = display.TimeCaption;
			// When the settings are dimmed, nine elements drop to 40% opacity, but only the five
			// buttons among them are disabled.
			double dimmed = display.SettingsDimmed ? 0.4 : 1;
			foreach (UIElement element in (UIElement[])[TypesChip, TypesLabel, PlusChip, MinusChip, TimeBlock, HintsChip, HintsLabel, ExplainChip, ExplainLabel]) {
				element.Opacity = dimmed;
			}
			foreach (Button chip in (Button[])[TypesChip, PlusChip, MinusChip, HintsChip, ExplainChip]) {
				chip.IsEnabled = !display.SettingsDimmed;
			}
			// The mode chip follows FullRunLocked alone, not SettingsDimmed, so the mode can still
			// be switched while the other settings are dimmed.
			ModeChip.Opacity = settings.FullRunLocked ? 0.4 : 1;
			ModeChip.IsEnabled = !settings.FullRunLocked;
		}

		/// <summary>
		/// With no popup, reportPopup?.IsVisible is null, which is not true, so a missing popup
		/// counts as hidden.
		/// </summary>
		private bool CanAct => isInteractive && !countdown.IsRunning && HelpPageOverlay.Visibility != Visibility.Visible && reportPopup?.IsVisible != true;

		/// <summary>
		/// Button handlers use this form. Tap to Start instead checks freshPress.Accepts with the
		/// current time.
		/// </summary>
		private bool CanClick => CanAct && freshPress.AcceptsClick();

		private bool MenuIsTestChannel => menuProfile.Source == ACTProfileSource.Test;

		private void Toggled() {
			soundManager.PlayLSKToggle();
			ApplyModeAppearance();
		}

		private void OnModeChipClick(object sender, RoutedEventArgs e) {
			if (!CanClick) {
				return;
			}
			if (settings.FullRunLocked) {
				return;
			}
			// Full becomes Practice, and any other mode becomes Full.
			settings.SetMode(settings.Mode == Engine.ACTMode.Full ? Engine.ACTMode.Practice : Engine.ACTMode.Full);
			Toggled();
		}

		private void OnTypesChipClick(object sender, RoutedEventArgs e) {
			// Practice-only settings ignore clicks in Full mode, on top of the disabled state set
			// by ApplyModeAppearance.
			if (!CanClick || settings.Mode == Engine.ACTMode.Full) {
				return;
			}
			settings.SetItemTypes(ACTWinMenuDisplay.NextItemTypes(settings.ItemTypes));
			Toggled();
		}

		private void OnPlusChipClick(object sender, RoutedEventArgs e) => ChangeTime(30);
		private void OnMinusChipClick(object sender, RoutedEventArgs e) => ChangeTime(-30);

		/// <summary>
		/// Reads the current seconds, adds the delta and writes the result back with the same
		/// profile and channel. For example, 120 with the plus chip gives 150.
		/// </summary>
		private void ChangeTime(int deltaSeconds) {
			if (!CanClick || settings.Mode == Engine.ACTMode.Full) {
				return;
			}
			settings.SetPracticeTimeSeconds(settings.PracticeTimeSeconds(displayProfile, MenuIsTestChannel) + deltaSeconds, displayProfile, MenuIsTestChannel);
			Toggled();
		}

		private void OnHintsChipClick(object sender, RoutedEventArgs e) {
			if (!CanClick || settings.Mode == Engine.ACTMode.Full) {
				return;
			}
			settings.SetShowHints(!settings.ShowHints);
			Toggled();
		}

		private void OnExplainChipClick(object sender, RoutedEventArgs e) {
			if (!CanClick || settings.Mode == Engine.ACTMode.Full) {
				return;
			}
			settings.SetExplainAnswers(!settings.ExplainAnswers);
			Toggled();
		}

		private void OnTapToStartPointerPressed(object sender, PointerRoutedEventArgs e) {
			// Acts on pointer press rather than on a click, so it uses the timestamp form of the
			// fresh-press check.
			if (!CanAct || !freshPress.Accepts(ACTClock.NowMs)) {
				return;
			}
			// Cleared first so that no further input is accepted while the host takes over or the
			// countdown runs.
			isInteractive = false;
			soundManager.PlayLSKToggle();
			if (settings.Mode == Engine.ACTMode.Full) {
				tapPulse.Stop();
				// Full mode goes straight to the host with no countdown.
				onTapToStart?.Invoke(Engine.ACTMode.Full, menuProfile);
			} else {
				tapPulse.Stop();
				// Practice mode hides the menu and shows the overlay, tells the host, and only
				// then starts the countdown. Its finish callback fires later.
				MainMenuContent.Visibility = Visibility.Collapsed;
				CountdownOverlay.Visibility = Visibility.Visible;
				onTapToStart?.Invoke(Engine.ACTMode.Practice, menuProfile);
				countdown.Start();
			}
		}

		private void OnNavigationBackButtonClick(object sender, RoutedEventArgs e) {
			if (!CanClick) {
				return;
			}
			isInteractive = false;
			soundManager.PlayLSKToggle();
			tapPulse.Stop();
			onBackPressed?.Invoke();
		}

		private void OnMenuPreviewKeyDown(object sender, KeyRoutedEventArgs e) {
			// While the report popup is visible, keys pass through to it untouched.
			if (reportPopup?.IsVisible ?? false) {
				return;
			}
			VirtualKey key = e.Key;
			// These keys are only marked handled and trigger nothing here.
			if (key is VirtualKey.Enter or VirtualKey.Escape or VirtualKey.Space
				or VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down
				or VirtualKey.Add or VirtualKey.Subtract or VirtualKey.Delete or VirtualKey.H) {
				e.Handled = true;
			}
		}

		private void OnHelpButtonClick(object sender, RoutedEventArgs e) {
			if (!CanClick) {
				return;
			}
			soundManager.PlayLSKToggle();
			BuildHelpSections();
			HelpPageOverlay.Visibility = Visibility.Visible;
			// Rearmed so that the press which opened help is not taken as a click on the help
			// page.
			freshPress.Shown(ACTClock.NowMs);
		}

		private void BuildHelpSections() {
			// Keeps the first child and removes the rest from the end, so repeated opens do not
			// stack duplicate sections.
			while (HelpSectionsPanel.Children.Count > 1) {
				HelpSectionsPanel.Children.RemoveAt(HelpSectionsPanel.Children.Count - 1);
			}
			foreach (ACTCopy.HelpSection section in ACTCopy.MenuHelp(displayProfile.Pass,
					displayProfile.FullAttemptSeconds, displayProfile.PracticeMinSeconds, displayProfile.PracticeMaxSeconds)) {
				HelpSectionsPanel.Children.Add(new TIHelpSection {
					Title = section.Title,
					SectionContent = ACTWinLayout.Help.Body(section.Bullets),
					HorizontalAlignment = HorizontalAlignment.Stretch
				});
			}
		}

		private void OnHelpBackButtonClick(object sender, RoutedEventArgs e) {
			// CanClick is always false while help is visible, so this handler checks the
			// interactive flag and fresh press directly.
			if (!isInteractive || !freshPress.AcceptsClick()) {
				return;
			}
			soundManager.PlayLSKToggle();
			HelpPageOverlay.Visibility = Visibility.Collapsed;
			freshPress.Shown(ACTClock.NowMs);
			Focus(FocusState.Programmatic);
		}

		private void OnReportErrorsButtonClick(object sender, RoutedEventArgs e) {
			if (!CanClick) {
				return;
			}
			soundManager.PlayLSKToggle();
			// Created when none is held. Because HideReportPopup clears the field, the next open
			// builds a new view.
			reportPopup ??= new TIReportErrorsSuggestionsView(
				HideReportPopup,
				() => soundManager.PlayLSKToggle(),
				FeedbackManager.SimulatorType.ACT,
				"Found an issue or have a suggestion for the Attention Control Test? Let us know here. We value your feedback and will work to address it promptly. Thank you for helping us improve. Your feedback matters.");
			// Prevents adding the same view to the grid twice when it is shown again.
			if (!RootGrid.Children.Contains(reportPopup)) {
				RootGrid.Children.Add(reportPopup);
			}
			reportPopup.Show();
		}

		private async void HideReportPopup() {
			// The field is copied and cleared before the await, so a second hide call returns
			// early and CanAct treats the popup as gone during its hide.
			TIReportErrorsSuggestionsView popup = reportPopup;
			if (popup == null) {
				return;
			}
			reportPopup = null;
			await popup.Hide();
			RootGrid.Children.Remove(popup);
			freshPress.Shown(ACTClock.NowMs);
			// Focus is only taken back when the menu is still active.
			if (isInteractive) {
				Focus(FocusState.Programmatic);
			}
		}

		/// <summary>
		/// Invokes none of the callbacks. It stops the pulse and the countdown and removes any
		/// popup without its hide step.
		/// </summary>
		public void TearDown() {
			isInteractive = false;
			tapPulse.Stop();
			countdown.Stop();
			if (reportPopup != null) {
				RootGrid.Children.Remove(reportPopup);
				reportPopup = null;
			}
		}
	}
}
