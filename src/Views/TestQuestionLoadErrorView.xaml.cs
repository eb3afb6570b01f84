/*
 * Shows a message that a subject's question bank did not finish loading and relays its two button
 * presses as events. Configure builds the message from the subject's display name, and the host
 * decides what retrying or going back does.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuadeLia.Models;

namespace QuadeLia.Views;

public sealed partial class TestQuestionLoadErrorView : UserControl
{
    public event EventHandler TryAgainRequested;
    public event EventHandler BackToTestsRequested;

    public TestQuestionLoadErrorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Until this is called, the message keeps whatever text it already had.
    /// </summary>
    public void Configure(TestSubject subject)
    {
        string bankName = TestConfiguration.QuestionBankDisplayNames.GetDisplayName(subject);
        MessageTextBlock.Text = $"The {bankName} question bank did not finish loading, so the test cannot start. Check your connection and try again.";
    }

    private void OnTryAgainClick(object sender, RoutedEventArgs e)
    {
        TryAgainRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnBackToTestsClick(object sender, RoutedEventArgs e)
    {
        BackToTestsRequested?.Invoke(this, EventArgs.Empty);
    }
}
