/*
 * Opens the report dialog for subjects, lessons, review questions, test questions or whole tests.
 * Each of the five wrappers builds a ReportSheetRequest through the matching factory and hands it
 * to ShowAsync. ShowAsync lets only one dialog open at a time through an interlocked flag, starts
 * a background flush of the offline pending queue without waiting, and clears the flag once the
 * dialog closes or throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Models;
using QuadeLia.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QuadeLia.Views;

/// <summary>
/// Single long-press report entry point for all four surfaces.
/// </summary>
public static class ReportSheetPresenter
{
    public static async Task ShowSubjectAsync(string? subjectTitle, XamlRoot? xamlRoot)
    {
        await ShowAsync(ReportSheetRequest.ForSubject(subjectTitle), xamlRoot);
    }

    public static async Task ShowLessonAsync(string? lessonTitle, XamlRoot? xamlRoot)
    {
        await ShowAsync(ReportSheetRequest.ForLesson(lessonTitle), xamlRoot);
    }

    public static async Task ShowReviewQuestionAsync(
        string? lessonTitle,
        ReviewQuestion? reviewQuestion,
        int questionNumber,
        int questionTotal,
        XamlRoot? xamlRoot,
        bool fromExplanation = false)
    {
        await ShowAsync(
            ReportSheetRequest.ForReviewQuestion(
                lessonTitle,
                reviewQuestion,
                questionNumber,
                questionTotal,
                fromExplanation),
            xamlRoot);
    }

    public static async Task ShowTestQuestionAsync(
        TestQuestion? testQuestion,
        int questionNumber,
        int questionTotal,
        TestSubject testSubject,
        XamlRoot? xamlRoot)
    {
        await ShowAsync(
            ReportSheetRequest.ForTestQuestion(testQuestion, questionNumber, questionTotal, testSubject),
            xamlRoot);
    }

    public static async Task ShowWholeTestAsync(
        CompletedTestData? completedTest,
        XamlRoot? xamlRoot)
    {
        await ShowAsync(ReportSheetRequest.ForWholeTest(completedTest), xamlRoot);
    }

    public static async Task ShowAsync(ReportSheetRequest request, XamlRoot? xamlRoot)
    {
        // A null request or root is a silent no-op.
        if (request == null || xamlRoot == null) return;
        // Sets the flag from 0 to 1 only when no dialog is open; a second long-press while one
        // shows returns at once without queuing.
        if (Interlocked.CompareExchange(ref _isShowing, 1, 0) != 0) return;

        try
        {
            // Fire-and-forget: the flush runs on the thread pool while the dialog opens, and its
            // result and exceptions are not observed here.
            _ = Task.Run(() => ReportSheetSubmissionCoordinator.FlushPendingQueueAsync());
            var dialog = new ReportSheetDialog(request)
            {
                XamlRoot = App.MainWindow?.Content?.XamlRoot ?? xamlRoot
            };
            await dialog.ShowAsync();
        }
        finally
        {
            // In finally so a dialog that throws still releases the gate for later reports.
            Interlocked.Exchange(ref _isShowing, 0);
        }
    }

    /// <summary>
    /// 0 when idle and 1 while a dialog is open; only touched through Interlocked.
    /// </summary>
    private static int _isShowing;
}
