#pragma warning disable 1591

namespace QuadeLia.QuadeLia_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private void set_195_AnswerCellControl_AnswerText(object instance, object Value)
        {
            ((global::QuadeLia.Views.AnswerCellControl)instance).AnswerText = (global::System.String)Value;
        }
        private object get_196_AnswerCellControl_State(object instance)
        {
            return ((global::QuadeLia.Views.AnswerCellControl)instance).State;
        }
        private void set_196_AnswerCellControl_State(object instance, object Value)
        {
            ((global::QuadeLia.Views.AnswerCellControl)instance).State = (global::QuadeLia.Views.AnswerUIVisualState)Value;
        }
        private object get_197_AnswerCellControl_AnswerData(object instance)
        {
            return ((global::QuadeLia.Views.AnswerCellControl)instance).AnswerData;
        }
        private void set_197_AnswerCellControl_AnswerData(object instance, object Value)
        {
            ((global::QuadeLia.Views.AnswerCellControl)instance).AnswerData = (global::QuadeLia.Models.ReviewQuestionAnswer)Value;
        }
        private object get_198_AnswerCellControl_IsCorrect(object instance)
        {
            return ((global::QuadeLia.Views.AnswerCellControl)instance).IsCorrect;
        }
        private void set_198_AnswerCellControl_IsCorrect(object instance, object Value)
        {
            ((global::QuadeLia.Views.AnswerCellControl)instance).IsCorrect = (global::System.Boolean)Value;
        }
        private object get_199_LessonReviewView_ViewModel(object instance)
        {
            return ((global::QuadeLia.Views.LessonReviewView)instance).ViewModel;
        }
        private object get_200_SyllabusCellView_SyllabusCellOption(object instance)
        {
            return ((global::QuadeLia.Views.SyllabusCellView)instance).SyllabusCellOption;
        }
        private void set_200_SyllabusCellView_SyllabusCellOption(object instance, object Value)
        {
            ((global::QuadeLia.Views.SyllabusCellView)instance).SyllabusCellOption = (global::QuadeLia.Models.SyllabusCellOption)Value;
        }
        private object get_201_FullAstbScopeDialog_SelectedPresetKey(object instance)
        {
            return ((global::QuadeLia.Views.FullAstbScopeDialog)instance).SelectedPresetKey;
        }
        private object get_202_AxisRowControl_Axis(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.AxisRowControl)instance).Axis;
        }
        private void set_202_AxisRowControl_Axis(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.AxisRowControl)instance).Axis = (global::QuadeLia.Controllers.Models.ControllerAxis)Value;
        }
        private object get_203_AxisRowControl_ControllerManager(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.AxisRowControl)instance).ControllerManager;
        }
        private void set_203_AxisRowControl_ControllerManager(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.AxisRowControl)instance).ControllerManager = (global::QuadeLia.Controllers.Services.ControllerManager)Value;
        }
        private object get_204_BluetoothStatusControl_BluetoothInfo(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.BluetoothStatusControl)instance).BluetoothInfo;
        }
        private void set_204_BluetoothStatusControl_BluetoothInfo(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.BluetoothStatusControl)instance).BluetoothInfo = (global::QuadeLia.Controllers.Models.BluetoothControllerInfo)Value;
        }
        private object get_205_ButtonRowControl_Button(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ButtonRowControl)instance).Button;
        }
        private void set_205_ButtonRowControl_Button(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ButtonRowControl)instance).Button = (global::QuadeLia.Controllers.Models.ControllerButton)Value;
        }
        private object get_206_ButtonRowControl_ControllerManager(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ButtonRowControl)instance).ControllerManager;
        }
        private void set_206_ButtonRowControl_ControllerManager(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ButtonRowControl)instance).ControllerManager = (global::QuadeLia.Controllers.Services.ControllerManager)Value;
        }
        private object get_207_ControllerCardControl_Controller(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerCardControl)instance).Controller;
        }
        private void set_207_ControllerCardControl_Controller(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerCardControl)instance).Controller = (global::QuadeLia.Controllers.Models.ControllerInput)Value;
        }
        private object get_208_ControllerCardControl_ControllerManager(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerCardControl)instance).ControllerManager;
        }
        private void set_208_ControllerCardControl_ControllerManager(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerCardControl)instance).ControllerManager = (global::QuadeLia.Controllers.Services.ControllerManager)Value;
        }
        private object get_209_DLTMappingHelpSection_Title(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.DLTMappingHelpSection)instance).Title;
        }
        private void set_209_DLTMappingHelpSection_Title(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.DLTMappingHelpSection)instance).Title = (global::System.String)Value;
        }
        private object get_210_DLTMappingHelpSection_SectionContent(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.DLTMappingHelpSection)instance).SectionContent;
        }
        private void set_210_DLTMappingHelpSection_SectionContent(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.DLTMappingHelpSection)instance).SectionContent = (global::System.String)Value;
        }
        private object get_211_DLTMappingHelpSection_ImageSource(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.DLTMappingHelpSection)instance).ImageSource;
        }
        private void set_211_DLTMappingHelpSection_ImageSource(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.DLTMappingHelpSection)instance).ImageSource = (global::System.String)Value;
        }
        private object get_212_DLTMappingHelpSection_IsExpanded(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.DLTMappingHelpSection)instance).IsExpanded;
        }
        private object get_213_ControllerMappingWindow_Profiles(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerMappingWindow)instance).Profiles;
        }
        private void set_213_ControllerMappingWindow_Profiles(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerMappingWindow)instance).Profiles = (global::System.Collections.ObjectModel.ObservableCollection<global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel>)Value;
        }
        private object get_214_ControllerProfileViewModel_Id(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).Id;
        }
        private object get_215_ControllerProfileViewModel_Name(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).Name;
        }
        private void set_215_ControllerProfileViewModel_Name(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).Name = (global::System.String)Value;
        }
        private object get_216_ControllerProfileViewModel_ControllerSettings(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).ControllerSettings;
        }
        private object get_217_ControllerInput_Id(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).Id;
        }
        private void set_217_ControllerInput_Id(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).Id = (global::System.Guid)Value;
        }
        private object get_218_ControllerInput_GUID(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).GUID;
        }
        private void set_218_ControllerInput_GUID(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).GUID = (global::System.String)Value;
        }
        private object get_219_ControllerInput_Name(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).Name;
        }
        private void set_219_ControllerInput_Name(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).Name = (global::System.String)Value;
        }
        private object get_220_ControllerInput_Index(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).Index;
        }
        private void set_220_ControllerInput_Index(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).Index = (global::System.Int32)Value;
        }
        private object get_221_ControllerInput_JoystickId(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).JoystickId;
        }
        private void set_221_ControllerInput_JoystickId(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).JoystickId = (global::System.Int32)Value;
        }
        private object get_222_ControllerInput_IsGameController(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).IsGameController;
        }
        private void set_222_ControllerInput_IsGameController(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).IsGameController = (global::System.Boolean)Value;
        }
        private object get_223_ControllerInput_VendorId(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).VendorId;
        }
        private void set_223_ControllerInput_VendorId(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).VendorId = (global::System.Nullable<global::System.Int32>)Value;
        }
        private object get_224_ControllerInput_ProductId(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).ProductId;
        }
        private void set_224_ControllerInput_ProductId(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).ProductId = (global::System.Nullable<global::System.Int32>)Value;
        }
        private object get_225_ControllerInput_Axes(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).Axes;
        }
        private void set_225_ControllerInput_Axes(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).Axes = (global::System.Collections.ObjectModel.ObservableCollection<global::QuadeLia.Controllers.Models.ControllerAxis>)Value;
        }
        private object get_226_ControllerAxis_Id(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).Id;
        }
        private object get_227_ControllerAxis_Name(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).Name;
        }
        private void set_227_ControllerAxis_Name(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).Name = (global::System.String)Value;
        }
        private object get_228_ControllerAxis_Index(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).Index;
        }
        private void set_228_ControllerAxis_Index(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).Index = (global::System.Int32)Value;
        }
        private object get_229_ControllerAxis_Value(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).Value;
        }
        private void set_229_ControllerAxis_Value(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).Value = (global::System.Int16)Value;
        }
        private object get_230_ControllerAxis_NormalizedValue(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).NormalizedValue;
        }
        private object get_231_ControllerAxis_IsInverted(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).IsInverted;
        }
        private void set_231_ControllerAxis_IsInverted(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).IsInverted = (global::System.Boolean)Value;
        }
        private object get_232_ControllerAxis_Sensitivity(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).Sensitivity;
        }
        private void set_232_ControllerAxis_Sensitivity(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).Sensitivity = (global::System.Double)Value;
        }
        private object get_233_ControllerAxis_MappedAction(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).MappedAction;
        }
        private void set_233_ControllerAxis_MappedAction(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).MappedAction = (global::QuadeLia.Controllers.Models.ControllerAction)Value;
        }
        private object get_234_ControllerAxis_IsTrigger(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).IsTrigger;
        }
        private void set_234_ControllerAxis_IsTrigger(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).IsTrigger = (global::System.Boolean)Value;
        }
        private object get_235_ControllerAxis_TriggerDeadzone(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).TriggerDeadzone;
        }
        private void set_235_ControllerAxis_TriggerDeadzone(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerAxis)instance).TriggerDeadzone = (global::System.Double)Value;
        }
        private object get_236_ControllerInput_Buttons(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).Buttons;
        }
        private void set_236_ControllerInput_Buttons(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).Buttons = (global::System.Collections.ObjectModel.ObservableCollection<global::QuadeLia.Controllers.Models.ControllerButton>)Value;
        }
        private object get_237_ControllerButton_Id(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerButton)instance).Id;
        }
        private void set_237_ControllerButton_Id(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerButton)instance).Id = (global::System.Guid)Value;
        }
        private object get_238_ControllerButton_Name(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerButton)instance).Name;
        }
        private void set_238_ControllerButton_Name(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerButton)instance).Name = (global::System.String)Value;
        }
        private object get_239_ControllerButton_Index(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerButton)instance).Index;
        }
        private void set_239_ControllerButton_Index(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerButton)instance).Index = (global::System.Int32)Value;
        }
        private object get_240_ControllerButton_Pressed(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerButton)instance).Pressed;
        }
        private void set_240_ControllerButton_Pressed(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerButton)instance).Pressed = (global::System.Boolean)Value;
        }
        private object get_241_ControllerButton_ButtonIndex(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerButton)instance).ButtonIndex;
        }
        private object get_242_ControllerButton_MappedAction(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerButton)instance).MappedAction;
        }
        private void set_242_ControllerButton_MappedAction(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerButton)instance).MappedAction = (global::QuadeLia.Controllers.Models.ControllerAction)Value;
        }
        private object get_243_ControllerInput_SDLGamepadHandle(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).SDLGamepadHandle;
        }
        private void set_243_ControllerInput_SDLGamepadHandle(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).SDLGamepadHandle = (global::System.IntPtr)Value;
        }
        private object get_244_ControllerInput_SDLJoystickHandle(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).SDLJoystickHandle;
        }
        private void set_244_ControllerInput_SDLJoystickHandle(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).SDLJoystickHandle = (global::System.IntPtr)Value;
        }
        private object get_245_ControllerInput_IsSimulated(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).IsSimulated;
        }
        private void set_245_ControllerInput_IsSimulated(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).IsSimulated = (global::System.Boolean)Value;
        }
        private object get_246_ControllerInput_IsConnected(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).IsConnected;
        }
        private object get_247_ControllerInput_BluetoothInfo(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).BluetoothInfo;
        }
        private void set_247_ControllerInput_BluetoothInfo(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).BluetoothInfo = (global::QuadeLia.Controllers.Models.BluetoothControllerInfo)Value;
        }
        private object get_248_ControllerInput_IsBluetoothController(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).IsBluetoothController;
        }
        private object get_249_ControllerInput_ConnectionTypeDisplay(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).ConnectionTypeDisplay;
        }
        private object get_250_ControllerInput_LeftStickX(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).LeftStickX;
        }
        private object get_251_ControllerInput_LeftStickY(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).LeftStickY;
        }
        private object get_252_ControllerInput_RightStickX(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).RightStickX;
        }
        private object get_253_ControllerInput_RightStickY(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).RightStickY;
        }
        private object get_254_ControllerInput_TriggerDeadzone(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).TriggerDeadzone;
        }
        private void set_254_ControllerInput_TriggerDeadzone(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).TriggerDeadzone = (global::System.Double)Value;
        }
        private object get_255_ControllerInput_StickDeadzone(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.ControllerInput)instance).StickDeadzone;
        }
        private void set_255_ControllerInput_StickDeadzone(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.ControllerInput)instance).StickDeadzone = (global::System.Double)Value;
        }
        private object get_256_ControllerProfileViewModel_AssociatedGUIDs(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).AssociatedGUIDs;
        }
        private object get_257_ControllerProfileViewModel_IsCompatible(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).IsCompatible;
        }
        private void set_257_ControllerProfileViewModel_IsCompatible(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).IsCompatible = (global::System.Boolean)Value;
        }
        private object get_258_ControllerProfileViewModel_IsSelected(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).IsSelected;
        }
        private void set_258_ControllerProfileViewModel_IsSelected(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).IsSelected = (global::System.Boolean)Value;
        }
        private object get_259_ControllerProfileViewModel_IsActive(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).IsActive;
        }
        private void set_259_ControllerProfileViewModel_IsActive(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).IsActive = (global::System.Boolean)Value;
        }
        private object get_260_ControllerProfileViewModel_IsModified(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).IsModified;
        }
        private void set_260_ControllerProfileViewModel_IsModified(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).IsModified = (global::System.Boolean)Value;
        }
        private object get_261_ControllerProfileViewModel_IsIncomplete(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).IsIncomplete;
        }
        private void set_261_ControllerProfileViewModel_IsIncomplete(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).IsIncomplete = (global::System.Boolean)Value;
        }
        private object get_262_ControllerProfileViewModel_DeviceCount(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).DeviceCount;
        }
        private object get_263_ControllerProfileViewModel_DeviceCountSuffix(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel)instance).DeviceCountSuffix;
        }
        private object get_264_ControllerMappingWindow_Controllers(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerMappingWindow)instance).Controllers;
        }
        private void set_264_ControllerMappingWindow_Controllers(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerMappingWindow)instance).Controllers = (global::System.Collections.ObjectModel.ObservableCollection<global::QuadeLia.Controllers.Models.ControllerInput>)Value;
        }
        private object get_265_ControllerMappingWindow_StandardProfiles(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerMappingWindow)instance).StandardProfiles;
        }
        private void set_265_ControllerMappingWindow_StandardProfiles(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerMappingWindow)instance).StandardProfiles = (global::System.Collections.ObjectModel.ObservableCollection<global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile>)Value;
        }
        private object get_266_DefaultProfile_Id(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile)instance).Id;
        }
        private object get_267_DefaultProfile_Name(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile)instance).Name;
        }
        private void set_267_DefaultProfile_Name(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile)instance).Name = (global::System.String)Value;
        }
        private object get_268_DefaultProfile_RecognizedNames(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile)instance).RecognizedNames;
        }
        private void set_268_DefaultProfile_RecognizedNames(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile)instance).RecognizedNames = (global::System.Collections.Generic.List<global::System.String>)Value;
        }
        private object get_269_DefaultProfile_Description(object instance)
        {
            return ((global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile)instance).Description;
        }
        private void set_269_DefaultProfile_Description(object instance, object Value)
        {
            ((global::QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile)instance).Description = (global::System.String)Value;
        }
        private object get_270_ControllerMappingWindow_ProfilesMinHeight(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerMappingWindow)instance).ProfilesMinHeight;
        }
        private void set_270_ControllerMappingWindow_ProfilesMinHeight(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerMappingWindow)instance).ProfilesMinHeight = (global::System.Double)Value;
        }
        private object get_271_MonoGameHost_OnBackPressed(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnBackPressed;
        }
        private void set_271_MonoGameHost_OnBackPressed(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnBackPressed = (global::System.Action)Value;
        }
        private object get_272_MonoGameHost_OnTestComplete(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnTestComplete;
        }
        private void set_272_MonoGameHost_OnTestComplete(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnTestComplete = (global::System.Action<global::System.Collections.Generic.List<global::QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTScoreData>>)Value;
        }
        private object get_273_MonoGameHost_OnSessionComplete(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnSessionComplete;
        }
        private void set_273_MonoGameHost_OnSessionComplete(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnSessionComplete = (global::System.Action<global::System.Collections.Generic.List<global::QuadeLia.Views.Tests.PBM.DLTSimulator.Models.DLTScoreData>>)Value;
        }
        private object get_274_MonoGameHost_OnUpdateScore(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnUpdateScore;
        }
        private void set_274_MonoGameHost_OnUpdateScore(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnUpdateScore = (global::System.Action<global::System.Int32, global::System.Int32>)Value;
        }
        private object get_275_MonoGameHost_OnAudioStarted(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnAudioStarted;
        }
        private void set_275_MonoGameHost_OnAudioStarted(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnAudioStarted = (global::System.Action)Value;
        }
        private object get_276_MonoGameHost_OnEarSwitchAnnouncement(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnEarSwitchAnnouncement;
        }
        private void set_276_MonoGameHost_OnEarSwitchAnnouncement(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).OnEarSwitchAnnouncement = (global::System.Action<global::QuadeLia.Views.Tests.PBM.DLTSimulator.Models.PreferredTGTEar>)Value;
        }
        private object get_277_MonoGameHost_ControllerIntegration(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).ControllerIntegration;
        }
        private void set_277_MonoGameHost_ControllerIntegration(object instance, object Value)
        {
            ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).ControllerIntegration = (global::QuadeLia.Views.Tests.PBM.DLTSimulator.Services.DLTControllerIntegration)Value;
        }
        private object get_278_MonoGameHost_CurrentSwitchCount(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).CurrentSwitchCount;
        }
        private object get_279_MonoGameHost_CurrentSwitchesToLeft(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).CurrentSwitchesToLeft;
        }
        private object get_280_MonoGameHost_CurrentSwitchesToRight(object instance)
        {
            return ((global::QuadeLia.Views.Tests.PBM.DLTSimulator.MonoGameHost)instance).CurrentSwitchesToRight;
        }
        private object get_281_DLTHelpOverlay_IsVisible(object instance)
        {
            return ((global::QuadeLia.Views.DLTHelpOverlay)instance).IsVisible;
        }
        private object get_282_DLTHelpSection_Title(object instance)
        {
            return ((global::QuadeLia.Views.DLTHelpSection)instance).Title;
        }
        private void set_282_DLTHelpSection_Title(object instance, object Value)
        {
            ((global::QuadeLia.Views.DLTHelpSection)instance).Title = (global::System.String)Value;
        }
        private object get_283_DLTHelpSection_SectionContent(object instance)
        {
            return ((global::QuadeLia.Views.DLTHelpSection)instance).SectionContent;
        }
    }
}

#pragma warning restore 1591
