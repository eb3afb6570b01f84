namespace QuadeLia.QuadeLia_XamlTypeInfo
{
    using global::QuadeLia.Services;
    using global::QuadeLia.Views;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Automation;
    using global::Microsoft.UI.Xaml.Automation.Peers;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.AnimatedVisuals;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Documents;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Interop;
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::Microsoft.UI.Xaml.Media.Imaging;
    using global::Microsoft.UI.Xaml.Navigation;
    using global::Microsoft.UI.Xaml.Shapes;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Numerics;
    using global::Windows.Media.Core;
    using global::Windows.UI;
    using global::QuadeLia;

        internal partial class XamlTypeInfoProvider
        {
        private void set_283_DLTHelpSection_SectionContent(object instance, object Value)
        {
            ((QuadeLia.Views.DLTHelpSection)instance).SectionContent = (global::System.String)Value
;
        }
        private object get_284_DLTHelpSection_ImageSource(object instance)
        {
            return ((QuadeLia.Views.DLTHelpSection)instance).ImageSource;
       }

        private void set_284_DLTHelpSection_ImageSource(object instance, object Value)
        {
            ((QuadeLia.Views.DLTHelpSection)instance).ImageSource = (global::System.String)Value;
        }
        private object get_285_DLTReportErrorsSuggestionsView_IsVisible(object instance)
        {
            return ((QuadeLia.Views.DLTReportErrorsSuggestionsView)instance).IsVisible;
       }

        private void set_285_DLTReportErrorsSuggestionsView_IsVisible(object instance, object Value)
        {
            ((QuadeLia.Views.DLTReportErrorsSuggestionsView)instance).IsVisible = (global::System.Boolean)Value;
        }
        private object get_286_RCGameView_IsEmergencyActive(object instance)
        {
            return ((QuadeLia.Views.RCGameView)instance).IsEmergencyActive;
       }
        private object get_287_RCGameView_DLTIntegration(object instance)
        {
            return ((QuadeLia.Views.RCGameView)instance).DLTIntegration;
       }
        private object get_288_RCGameView_Settings(object instance)
        {
            return ((QuadeLia.Views.RCGameView)instance).Settings;
       }
        private object get_289_RCGameView_IsAzimuthVisible(object instance)
        {
            return ((QuadeLia.Views.RCGameView)instance).IsAzimuthVisible;
       }
        private object get_290_RCGameView_IsMainPointerVisible(object instance)
        {
            return ((QuadeLia.Views.RCGameView)instance).IsMainPointerVisible;
       }
        private object get_291_RCGameView_GameInputMethod(object instance)
        {
            return ((QuadeLia.Views.RCGameView)instance).GameInputMethod;
       }
        private object get_292_RCGameView_AzimuthRightEdgeX(object instance)
        {
            return ((QuadeLia.Views.RCGameView)instance).AzimuthRightEdgeX;
       }
        private object get_293_RCGameView_PublicAzimuthZeroLabel(object instance)
        {
            return ((QuadeLia.Views.RCGameView)instance).PublicAzimuthZeroLabel;
       }
        private object get_294_RCGameView_PublicAzimuthPlusLabel(object instance)
        {
            return ((QuadeLia.Views.RCGameView)instance).PublicAzimuthPlusLabel;
       }
        private object get_295_RCGameView_PublicAzimuthMinusLabel(object instance)
        {
            return ((QuadeLia.Views.RCGameView)instance).PublicAzimuthMinusLabel;
       }
        private object get_296_RCHelpSection_Title(object instance)
        {
            return ((QuadeLia.Views.RCHelpSection)instance).Title;
       }

        private void set_296_RCHelpSection_Title(object instance, object Value)
        {
            ((QuadeLia.Views.RCHelpSection)instance).Title = (global::System.String)Value;
        }
        private object get_297_RCHelpSection_SectionContent(object instance)
        {
            return ((QuadeLia.Views.RCHelpSection)instance).SectionContent;
       }

        private void set_297_RCHelpSection_SectionContent(object instance, object Value)
        {
            ((QuadeLia.Views.RCHelpSection)instance).SectionContent = (global::System.String)Value
;
        }
        private object get_298_RCHelpSection_ImageSource(object instance)
        {
            return ((QuadeLia.Views.RCHelpSection)instance).ImageSource;
       }

        private void set_298_RCHelpSection_ImageSource(object instance, object Value)
        {
            ((QuadeLia.Views.RCHelpSection)instance).ImageSource = (global::System.String)Value;
        }
        private object get_299_RCReportErrorsSuggestionsView_IsVisible(object instance)
        {
            return ((QuadeLia.Views.RCReportErrorsSuggestionsView)instance).IsVisible;
       }

        private void set_299_RCReportErrorsSuggestionsView_IsVisible(object instance, object Value)
        {
            ((QuadeLia.Views.RCReportErrorsSuggestionsView)instance).IsVisible = (global::System.Boolean)Value;
        }
        private object get_300_TIHelpSection_Title(object instance)
        {
            return ((QuadeLia.Views.TIHelpSection)instance).Title;
       }

        private void set_300_TIHelpSection_Title(object instance, object Value)
        {
            ((QuadeLia.Views.TIHelpSection)instance).Title = (global::System.String)Value;
        }
        private object get_301_TIHelpSection_SectionContent(object instance)
        {
            return ((QuadeLia.Views.TIHelpSection)instance).SectionContent;
       }

        private void set_301_TIHelpSection_SectionContent(object instance, object Value)
        {
            ((QuadeLia.Views.TIHelpSection)instance).SectionContent = (global::System.String)Value
;
        }
        private object get_302_TIHelpSection_ImageSource(object instance)
        {
            return ((QuadeLia.Views.TIHelpSection)instance).ImageSource;
       }

        private void set_302_TIHelpSection_ImageSource(object instance, object Value)
        {
            ((QuadeLia.Views.TIHelpSection)instance).ImageSource = (global::Microsoft.UI.Xaml.Media.ImageSource)Value;
        }
        private object get_303_TIReportErrorsSuggestionsView_IsVisible(object instance)
        {
            return ((QuadeLia.Views.TIReportErrorsSuggestionsView)instance).IsVisible;
       }

        private void set_303_TIReportErrorsSuggestionsView_IsVisible(object instance, object Value)
        {
            ((QuadeLia.Views.TIReportErrorsSuggestionsView)instance).IsVisible = (global::System.Boolean)Value;
        }
        private object get_304_TIResultView_ViewModel(object instance)
        {
            return ((QuadeLia.Views.TIResultView)instance).ViewModel;
       }
        private object get_305_MonoGameHost_OnBackPressed(object instance)
        {
            return ((QuadeLia.Views.Tests.PBM.UAVSimulator.MonoGameHost)instance).OnBackPressed;
       }

        private void set_305_MonoGameHost_OnBackPressed(object instance, object Value)
        {
            ((QuadeLia.Views.Tests.PBM.UAVSimulator.MonoGameHost)instance).OnBackPressed = (global::System.Action)Value;
        }
        private object get_306_MonoGameHost_OnTestComplete(object instance)
        {
            return ((QuadeLia.Views.Tests.PBM.UAVSimulator.MonoGameHost)instance).OnTestComplete;
       }

        private void set_306_MonoGameHost_OnTestComplete(object instance, object Value)
        {
            ((QuadeLia.Views.Tests.PBM.UAVSimulator.MonoGameHost)instance).OnTestComplete = (global::System.Action<global::System.Collections.Generic.List<global::QuadeLia.Views.Tests.PBM.UAVSimulator.Models.TargetData>>)Value;
        }
        private object get_307_MonoGameHost_OnUpdateTargetInstruction(object instance)
        {
            return ((QuadeLia.Views.Tests.PBM.UAVSimulator.MonoGameHost)instance).OnUpdateTargetInstruction;
       }

        private void set_307_MonoGameHost_OnUpdateTargetInstruction(object instance, object Value)
        {
            ((QuadeLia.Views.Tests.PBM.UAVSimulator.MonoGameHost)instance).OnUpdateTargetInstruction = (global::System.Action<global::System.String>)Value;
        }
        private object get_308_MonoGameHost_CurrentTargetInstruction(object instance)
        {
            return ((QuadeLia.Views.Tests.PBM.UAVSimulator.MonoGameHost)instance).CurrentTargetInstruction;
       }
        private object get_309_UAVGameView_TargetInstructionText(object instance)
        {
            return ((QuadeLia.Views.UAVGameView)instance).TargetInstructionText;
       }

        private void set_309_UAVGameView_TargetInstructionText(object instance, object Value)
        {
            ((QuadeLia.Views.UAVGameView)instance).TargetInstructionText = (global::System.String)Value;
        }
        private object get_310_UAVHelpSection_Title(object instance)
        {
            return ((QuadeLia.Views.UAVHelpSection)instance).Title;
       }

        private void set_310_UAVHelpSection_Title(object instance, object Value)
        {
            ((QuadeLia.Views.UAVHelpSection)instance).Title = (global::System.String)Value;
        }
        private object get_311_UAVHelpSection_SectionContent(object instance)
        {
            return ((QuadeLia.Views.UAVHelpSection)instance).SectionContent;
       }

        private void set_311_UAVHelpSection_SectionContent(object instance, object Value)
        {
            ((QuadeLia.Views.UAVHelpSection)instance).SectionContent = (global::System.String)Value
;
        }
        private object get_312_UAVHelpSection_ImageSource(object instance)
        {
            return ((QuadeLia.Views.UAVHelpSection)instance).ImageSource;
       }

        private void set_312_UAVHelpSection_ImageSource(object instance, object Value)
        {
            ((QuadeLia.Views.UAVHelpSection)instance).ImageSource = (global::Microsoft.UI.Xaml.Media.ImageSource)Value;
        }
        private object get_313_UAVReportErrorsSuggestionsView_IsVisible(object instance)
        {
            return ((QuadeLia.Views.UAVReportErrorsSuggestionsView)instance).IsVisible;
       }

        private void set_313_UAVReportErrorsSuggestionsView_IsVisible(object instance, object Value)
        {
            ((QuadeLia.Views.UAVReportErrorsSuggestionsView)instance).IsVisible = (global::System.Boolean)Value;
        }
        private object get_314_SecondaryTestSelectionCellView_PbmCellOption(object instance)
        {
            return ((QuadeLia.Views.SecondaryTestSelectionCellView)instance).PbmCellOption;
       }

        private void set_314_SecondaryTestSelectionCellView_PbmCellOption(object instance, object Value)
        {
            ((QuadeLia.Views.SecondaryTestSelectionCellView)instance).PbmCellOption = (global::QuadeLia.Models.SecondaryTestSelectionCellOption)Value;
        }
        private object get_315_SecondaryTestSelectionView_ViewModel(object instance)
        {
            return ((QuadeLia.Views.SecondaryTestSelectionView)instance).ViewModel;
       }
        private object get_316_SynopsisCard_TestManager(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).TestManager;
       }

        private void set_316_SynopsisCard_TestManager(object instance, object Value)
        {
            ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).TestManager = (global::QuadeLia.Services.TestQuestionBankManager)Value;
        }
        private object get_317_SynopsisCard_CompletedTestData(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).CompletedTestData;
       }

        private void set_317_SynopsisCard_CompletedTestData(object instance, object Value)
        {
            ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).CompletedTestData = (global::QuadeLia.Models.CompletedTestData)Value;
        }
        private object get_318_SynopsisCard_TotalQuestionsAnswered(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).TotalQuestionsAnswered;
       }
        private object get_319_SynopsisCard_EasyCorrect(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).EasyCorrect;
       }
        private object get_320_SynopsisCard_EasyIncorrect(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).EasyIncorrect;
       }
        private object get_321_SynopsisCard_ModerateCorrect(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).ModerateCorrect;
       }
        private object get_322_SynopsisCard_ModerateIncorrect(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).ModerateIncorrect;
       }
        private object get_323_SynopsisCard_HardCorrect(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).HardCorrect;
       }
        private object get_324_SynopsisCard_HardIncorrect(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).HardIncorrect;
       }
        private object get_325_SynopsisCard_VeryHardCorrect(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).VeryHardCorrect;
       }
        private object get_326_SynopsisCard_VeryHardIncorrect(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).VeryHardIncorrect;
       }
        private object get_327_SynopsisCard_TotalPossibleQuestions(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).TotalPossibleQuestions;
       }
        private object get_328_SynopsisCard_TotalCorrectQuestions(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).TotalCorrectQuestions;
       }
        private object get_329_SynopsisCard_TotalIncorrectQuestions(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).TotalIncorrectQuestions;
       }
        private object get_330_SynopsisCard_MultiDifficultyVisibility(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).MultiDifficultyVisibility;
       }
        private object get_331_SynopsisCard_SingleDifficultyVisibility(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard)instance).SingleDifficultyVisibility;
       }
        private object get_332_TestReviewQuestionCard_TestQuestion(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.TestReviewQuestionCard)instance).TestQuestion;
       }

        private void set_332_TestReviewQuestionCard_TestQuestion(object instance, object Value)
        {
            ((QuadeLia.Views.Tests.TestReviewView.Cards.TestReviewQuestionCard)instance).TestQuestion = (global::QuadeLia.Models.TestQuestion)Value;
        }
        private object get_333_TestReviewQuestionCard_IsExplanationAvailable(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.TestReviewQuestionCard)instance).IsExplanationAvailable;
       }
        private object get_334_TestReviewQuestionCard_ExplanationVisibility(object instance)
        {
            return ((QuadeLia.Views.Tests.TestReviewView.Cards.TestReviewQuestionCard)instance).ExplanationVisibility;
       }
        private object get_335_HorizontalWheelScroll_Enabled(object instance)
        {
            return global::QuadeLia.Extensions.HorizontalWheelScroll.GetEnabled((global::Microsoft.UI.Xaml.DependencyObject)instance);
       }
        private void set_335_HorizontalWheelScroll_Enabled(object instance, object Value)
        {
            global::QuadeLia.Extensions.HorizontalWheelScroll.SetEnabled((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::System.Boolean)Value);
        }
        private object get_336_TestSelectionCellView_TestCellOption(object instance)
        {
            return ((QuadeLia.Views.TestSelectionCellView)instance).TestCellOption;
       }

        private void set_336_TestSelectionCellView_TestCellOption(object instance, object Value)
        {
            ((QuadeLia.Views.TestSelectionCellView)instance).TestCellOption = (global::QuadeLia.Models.TestCellOption)Value;
        }
        private object get_337_TestSelectionView_ViewModel(object instance)
        {
            return ((QuadeLia.Views.TestSelectionView)instance).ViewModel;
       }
        private object get_338_ACTSimulatorCard_Card(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.ACTSimulatorCard)instance).Card;
       }

        private void set_338_ACTSimulatorCard_Card(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.ACTSimulatorCard)instance).Card = (global::QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTProgressCard)Value;
        }
        private object get_339_CompletedTestCard_TestData(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).TestData;
       }

        private void set_339_CompletedTestCard_TestData(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).TestData = (global::QuadeLia.Models.CompletedTestData)Value;
        }
        private object get_340_CompletedTestCard_TotalQuestionsAnswered(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).TotalQuestionsAnswered;
       }
        private object get_341_CompletedTestCard_EasyCorrect(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).EasyCorrect;
       }
        private object get_342_CompletedTestCard_EasyIncorrect(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).EasyIncorrect;
       }
        private object get_343_CompletedTestCard_ModerateCorrect(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).ModerateCorrect;
       }
        private object get_344_CompletedTestCard_ModerateIncorrect(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).ModerateIncorrect;
       }
        private object get_345_CompletedTestCard_HardCorrect(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).HardCorrect;
       }
        private object get_346_CompletedTestCard_HardIncorrect(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).HardIncorrect;
       }
        private object get_347_CompletedTestCard_VeryHardCorrect(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).VeryHardCorrect;
       }
        private object get_348_CompletedTestCard_VeryHardIncorrect(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).VeryHardIncorrect;
       }
        private object get_349_CompletedTestCard_TotalPossibleQuestions(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).TotalPossibleQuestions;
       }
        private object get_350_CompletedTestCard_TotalCorrectQuestions(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).TotalCorrectQuestions;
       }
        private object get_351_CompletedTestCard_TotalIncorrectQuestions(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).TotalIncorrectQuestions;
       }
        private object get_352_CompletedTestCard_MultiDifficultyVisibility(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).MultiDifficultyVisibility;
       }
        private object get_353_CompletedTestCard_SingleDifficultyVisibility(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.CompletedTestCard)instance).SingleDifficultyVisibility;
       }
        private object get_354_DLTSimulatorCard_DLTTestData(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.DLTSimulatorCard)instance).DLTTestData;
       }

        private void set_354_DLTSimulatorCard_DLTTestData(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.DLTSimulatorCard)instance).DLTTestData = (global::QuadeLia.Models.DichoticListeningTestData)Value;
        }
        private object get_355_FullASTBCard_MathEasy(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MathEasy;
       }

        private void set_355_FullASTBCard_MathEasy(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MathEasy = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_356_FullASTBCard_MathModerate(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MathModerate;
       }

        private void set_356_FullASTBCard_MathModerate(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MathModerate = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_357_FullASTBCard_MathHard(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MathHard;
       }

        private void set_357_FullASTBCard_MathHard(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MathHard = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_358_FullASTBCard_MathVeryHard(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MathVeryHard;
       }

        private void set_358_FullASTBCard_MathVeryHard(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MathVeryHard = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_359_FullASTBCard_ReadingAll(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).ReadingAll;
       }

        private void set_359_FullASTBCard_ReadingAll(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).ReadingAll = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_360_FullASTBCard_MechEasy(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MechEasy;
       }

        private void set_360_FullASTBCard_MechEasy(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MechEasy = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_361_FullASTBCard_MechModerate(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MechModerate;
       }

        private void set_361_FullASTBCard_MechModerate(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MechModerate = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_362_FullASTBCard_MechHard(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MechHard;
       }

        private void set_362_FullASTBCard_MechHard(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MechHard = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_363_FullASTBCard_MechVeryHard(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MechVeryHard;
       }

        private void set_363_FullASTBCard_MechVeryHard(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).MechVeryHard = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_364_FullASTBCard_AviaEasy(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).AviaEasy;
       }

        private void set_364_FullASTBCard_AviaEasy(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).AviaEasy = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_365_FullASTBCard_AviaModerate(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).AviaModerate;
       }

        private void set_365_FullASTBCard_AviaModerate(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).AviaModerate = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_366_FullASTBCard_AviaHard(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).AviaHard;
       }

        private void set_366_FullASTBCard_AviaHard(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).AviaHard = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_367_FullASTBCard_AviaVeryHard(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).AviaVeryHard;
       }

        private void set_367_FullASTBCard_AviaVeryHard(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).AviaVeryHard = (global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData)Value;
        }
        private object get_368_FullASTBCard_TestData(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).TestData;
       }

        private void set_368_FullASTBCard_TestData(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).TestData = (global::QuadeLia.Models.CompletedTestData)Value;
        }
        private object get_369_FullASTBCard_DateTaken(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullASTBCard)instance).DateTaken;
       }
        private object get_370_FullRunProgressCard_Summary(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.FullRunProgressCard)instance).Summary;
       }

        private void set_370_FullRunProgressCard_Summary(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.FullRunProgressCard)instance).Summary = (global::QuadeLia.Services.FullRunSessionSummary)Value;
        }
        private object get_371_NoDataCard_Message(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.NoDataCard)instance).Message;
       }

        private void set_371_NoDataCard_Message(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.NoDataCard)instance).Message = (global::System.String)Value;
        }
        private object get_372_RCSimulatorCard_RCTestData(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).RCTestData;
       }

        private void set_372_RCSimulatorCard_RCTestData(object instance, object Value)
        {
            ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).RCTestData = (global::QuadeLia.Models.RearCockpitGameData)Value;
        }
        private object get_373_RCSimulatorCard_ControllerText(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).ControllerText;
       }
        private object get_374_RCSimulatorCard_ControllerVisibility(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).ControllerVisibility;
       }
        private object get_375_RCSimulatorCard_LockedOnText(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).LockedOnText;
       }
        private object get_376_RCSimulatorCard_LockedOnColorHex(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).LockedOnColorHex;
       }
        private object get_377_RCSimulatorCard_ElapsedTimeText(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).ElapsedTimeText;
       }
        private object get_378_RCSimulatorCard_TargetBiasVisibility(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).TargetBiasVisibility;
       }
        private object get_379_RCSimulatorCard_TargetBiasColorHex(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).TargetBiasColorHex;
       }
        private object get_380_RCSimulatorCard_AzimuthPercentageText(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).AzimuthPercentageText;
       }
        private object get_381_RCSimulatorCard_MainPercentageText(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).MainPercentageText;
       }
        private object get_382_RCSimulatorCard_DLTScoreVisibility(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).DLTScoreVisibility;
       }
        private object get_383_RCSimulatorCard_DLTScoreText(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).DLTScoreText;
       }
        private object get_384_RCSimulatorCard_DLTScoreColorHex(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).DLTScoreColorHex;
       }
        private object get_385_RCSimulatorCard_EmergencyCardsVisibility(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).EmergencyCardsVisibility;
       }
        private object get_386_RCSimulatorCard_EmergencyTimeText(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).EmergencyTimeText;
       }
        private object get_387_RCSimulatorCard_EmergencyTimeColorHex(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).EmergencyTimeColorHex;
       }
        private object get_388_RCSimulatorCard_EmergencyResponseText(object instance)
        {
            return ((QuadeLia.Views.UserProgress.Cards.RCSimulatorCard)instance).EmergencyResponseText;
       }
    }
}
