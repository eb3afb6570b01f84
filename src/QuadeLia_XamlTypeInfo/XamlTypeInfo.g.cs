#pragma warning disable 1591, 0169, 8669

namespace QuadeLia.QuadeLia_XamlTypeInfo
{
    /// <summary>
    /// XamlTypeInfoProvider
    /// </summary>
    internal partial class XamlTypeInfoProvider
    {
        private void StaticInitializer_217_TIGameView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TIGameView).TypeHandle);
        }

        private void StaticInitializer_218_TIHelpSection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TIHelpSection).TypeHandle);
        }

        private void StaticInitializer_220_TIHelpView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TIHelpView).TypeHandle);
        }

        private void StaticInitializer_221_TIMenuScene()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TIMenuScene).TypeHandle);
        }

        private void StaticInitializer_222_TIReportErrorsSuggestionsView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TIReportErrorsSuggestionsView).TypeHandle);
        }

        private void StaticInitializer_223_TIResultView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TIResultView).TypeHandle);
        }

        private void StaticInitializer_224_TIResultViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.Tests.PBM.TISimulator.ViewModels.TIResultViewModel).TypeHandle);
        }

        private void StaticInitializer_225_TISimulatorView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TISimulatorView).TypeHandle);
        }

        private void StaticInitializer_226_MonoGameHost()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.Tests.PBM.UAVSimulator.MonoGameHost).TypeHandle);
        }

        private void StaticInitializer_227_Action()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Action<global::System.Collections.Generic.List<global::QuadeLia.Views.Tests.PBM.UAVSimulator.Models.TargetData>>).TypeHandle);
        }

        private void StaticInitializer_228_Action()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Action<string>).TypeHandle);
        }

        private void StaticInitializer_229_UAVGameView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UAVGameView).TypeHandle);
        }

        private void StaticInitializer_230_UAVHelpSection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UAVHelpSection).TypeHandle);
        }

        private void StaticInitializer_231_UAVHelpView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UAVHelpView).TypeHandle);
        }

        private void StaticInitializer_232_UAVMenuScene()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UAVMenuScene).TypeHandle);
        }

        private void StaticInitializer_233_UAVReportErrorsSuggestionsView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UAVReportErrorsSuggestionsView).TypeHandle);
        }

        private void StaticInitializer_234_UAVResultView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.Tests.PBM.UAVSimulator.UAVResultView).TypeHandle);
        }

        private void StaticInitializer_235_UAVSimulatorView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UAVSimulatorView).TypeHandle);
        }

        private void StaticInitializer_236_SecondaryTestSelectionCellView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.SecondaryTestSelectionCellView).TypeHandle);
        }

        private void StaticInitializer_237_SecondaryTestSelectionCellOption()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Models.SecondaryTestSelectionCellOption).TypeHandle);
        }

        private void StaticInitializer_238_SecondaryTestSelectionView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.SecondaryTestSelectionView).TypeHandle);
        }

        private void StaticInitializer_239_SecondaryTestSelectionViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.ViewModels.SecondaryTestSelectionViewModel).TypeHandle);
        }

        private void StaticInitializer_240_TestQuestionLoadErrorView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TestQuestionLoadErrorView).TypeHandle);
        }

        private void StaticInitializer_241_StandardTestView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.StandardTestView).TypeHandle);
        }

        private void StaticInitializer_242_TestInstructionView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TestInstructionView).TypeHandle);
        }

        private void StaticInitializer_243_SynopsisCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.Tests.TestReviewView.Cards.SynopsisCard).TypeHandle);
        }

        private void StaticInitializer_244_TestQuestionBankManager()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Services.TestQuestionBankManager).TypeHandle);
        }

        private void StaticInitializer_245_CompletedTestData()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Models.CompletedTestData).TypeHandle);
        }

        private void StaticInitializer_246_TestReviewQuestionCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.Tests.TestReviewView.Cards.TestReviewQuestionCard).TypeHandle);
        }

        private void StaticInitializer_247_TestQuestion()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Models.TestQuestion).TypeHandle);
        }

        private void StaticInitializer_248_HorizontalWheelScroll()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Extensions.HorizontalWheelScroll).TypeHandle);
        }

        private void StaticInitializer_249_TestReviewView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TestReviewView).TypeHandle);
        }

        private void StaticInitializer_250_TestSelectionCellView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TestSelectionCellView).TypeHandle);
        }

        private void StaticInitializer_251_TestCellOption()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Models.TestCellOption).TypeHandle);
        }

        private void StaticInitializer_252_TestSelectionView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.TestSelectionView).TypeHandle);
        }

        private void StaticInitializer_253_TestSelectionViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.ViewModels.TestSelectionViewModel).TypeHandle);
        }

        private void StaticInitializer_254_ACTSimulatorCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.Cards.ACTSimulatorCard).TypeHandle);
        }

        private void StaticInitializer_255_ACTProgressCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.Tests.PBM.ACTSimulator.Engine.ACTProgressCard).TypeHandle);
        }

        private void StaticInitializer_256_CompletedTestCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.Cards.CompletedTestCard).TypeHandle);
        }

        private void StaticInitializer_257_DLTSimulatorCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.Cards.DLTSimulatorCard).TypeHandle);
        }

        private void StaticInitializer_258_DichoticListeningTestData()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Models.DichoticListeningTestData).TypeHandle);
        }

        private void StaticInitializer_259_FullASTBCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.Cards.FullASTBCard).TypeHandle);
        }

        private void StaticInitializer_260_DifficultyProgressData()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.Cards.FullASTBCard.DifficultyProgressData).TypeHandle);
        }

        private void StaticInitializer_261_FullRunProgressCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.Cards.FullRunProgressCard).TypeHandle);
        }

        private void StaticInitializer_262_FullRunSessionSummary()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Services.FullRunSessionSummary).TypeHandle);
        }

        private void StaticInitializer_263_NoDataCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.Cards.NoDataCard).TypeHandle);
        }

        private void StaticInitializer_264_RCSimulatorCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.Cards.RCSimulatorCard).TypeHandle);
        }

        private void StaticInitializer_265_RearCockpitGameData()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Models.RearCockpitGameData).TypeHandle);
        }

        private void StaticInitializer_266_TISimulatorCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.Cards.TISimulatorCard).TypeHandle);
        }

        private void StaticInitializer_267_TerrainIdentificationTestData()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Models.TerrainIdentificationTestData).TypeHandle);
        }

        private void StaticInitializer_268_UAVSimulatorCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.Cards.UAVSimulatorCard).TypeHandle);
        }

        private void StaticInitializer_269_UAVTestData()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Models.UAVTestData).TypeHandle);
        }

        private void StaticInitializer_270_ErrorStatusBanner()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuadeLia.Views.UserProgress.ErrorStatusBanner).TypeHandle);
        }

        private void StaticInitializer_271_ItemsRepeater()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater).TypeHandle);
        }

        private void StaticInitializer_272_Layout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Layout).TypeHandle);
        }

        private void StaticInitializer_273_ItemCollectionTransitionProvider()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider).TypeHandle);
        }

        private void StaticInitializer_274_ItemsSourceView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView).TypeHandle);
        }

        private void StaticInitializer_275_StackLayout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.StackLayout).TypeHandle);
        }

        private void StaticInitializer_276_VirtualizingLayout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.VirtualizingLayout).TypeHandle);
        }

        private void StaticInitializer_277_IndexBasedLayoutOrientation()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation).TypeHandle);
        }

        private void StaticInitializer_278_TreeViewNode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode).TypeHandle);
        }

        private void StaticInitializer_279_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>).TypeHandle);
        }

        private void MapAdd_0_XamlControlsResources(object instance, object key, object item)
        {
            global::System.Collections.Generic.IDictionary<object,object> winrtTypedInstance = (global::System.Collections.Generic.IDictionary<object,object>)instance;
            winrtTypedInstance.Add(key, item);
        }

        private void VectorAdd_56_List(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Models.CountryCode> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Models.CountryCode>)instance;
            global::QuadeLia.Models.CountryCode arg1 = (global::QuadeLia.Models.CountryCode)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_58_List(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Models.TimeZoneDisplayItem> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Models.TimeZoneDisplayItem>)instance;
            global::QuadeLia.Models.TimeZoneDisplayItem arg1 = (global::QuadeLia.Models.TimeZoneDisplayItem)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_111_IObservableVector(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::Microsoft.UI.Xaml.Media.GradientStop> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::Microsoft.UI.Xaml.Media.GradientStop>)instance;
            global::Microsoft.UI.Xaml.Media.GradientStop arg1 = (global::Microsoft.UI.Xaml.Media.GradientStop)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_164_ObservableCollection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel>)instance;
            global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel arg1 = (global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_165_Collection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel>)instance;
            global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel arg1 = (global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_168_ObservableCollection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerInput> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerInput>)instance;
            global::QuadeLia.Controllers.Models.ControllerInput arg1 = (global::QuadeLia.Controllers.Models.ControllerInput)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_169_Collection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerInput> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerInput>)instance;
            global::QuadeLia.Controllers.Models.ControllerInput arg1 = (global::QuadeLia.Controllers.Models.ControllerInput)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_171_ObservableCollection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerAxis> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerAxis>)instance;
            global::QuadeLia.Controllers.Models.ControllerAxis arg1 = (global::QuadeLia.Controllers.Models.ControllerAxis)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_172_Collection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerAxis> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerAxis>)instance;
            global::QuadeLia.Controllers.Models.ControllerAxis arg1 = (global::QuadeLia.Controllers.Models.ControllerAxis)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_175_ObservableCollection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerButton> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerButton>)instance;
            global::QuadeLia.Controllers.Models.ControllerButton arg1 = (global::QuadeLia.Controllers.Models.ControllerButton)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_176_Collection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerButton> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.ControllerButton>)instance;
            global::QuadeLia.Controllers.Models.ControllerButton arg1 = (global::QuadeLia.Controllers.Models.ControllerButton)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_178_List(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< string> winrtTypedInstance = (global::System.Collections.Generic.ICollection< string>)instance;
            string arg1 = (string)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_179_ObservableCollection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile>)instance;
            global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile arg1 = (global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_180_Collection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile>)instance;
            global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile arg1 = (global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile)item;
            winrtTypedInstance.Add(arg1);
        }

        private void VectorAdd_279_IList(object instance, object item)
        {
            global::System.Collections.Generic.ICollection< global::Microsoft.UI.Xaml.Controls.TreeViewNode> winrtTypedInstance = (global::System.Collections.Generic.ICollection< global::Microsoft.UI.Xaml.Controls.TreeViewNode>)instance;
            global::Microsoft.UI.Xaml.Controls.TreeViewNode arg1 = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)item;
            winrtTypedInstance.Add(arg1);
        }
    }
}
#pragma warning restore 1591, 0169, 8669
