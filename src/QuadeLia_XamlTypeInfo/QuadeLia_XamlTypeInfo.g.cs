#pragma warning disable 1591
namespace QuadeLia.QuadeLia_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (this._otherProviders is null)
                {
                    global::System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> all = new global::System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider_0  = new Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider() ;
                    all.Add(provider_0);
                    this._otherProviders = all;
                }
                return this._otherProviders;
            }
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            Microsoft.UI.Xaml.Markup.IXamlType incompleteType = null;
            foreach (var provider in OtherProviders)
            {
                xamlType = provider.GetXamlType(typeName);
                if (xamlType is not null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    incompleteType = xamlType;
                }
            }
            return incompleteType;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            Microsoft.UI.Xaml.Markup.IXamlType incompleteType = null;
            foreach (var provider in OtherProviders)
            {
                xamlType = provider.GetXamlType(type);
                if (xamlType is not null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    incompleteType = xamlType;
                }
            }
            return incompleteType;
        }

object get_0_XamlControlsResources_UseCompactResources(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
            }
void set_0_XamlControlsResources_UseCompactResources(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (global::System.Boolean) Value;
            }
object get_1_FractionControl_Numerator(object instance) {
                return ((global::QuadeLia.Extensions.Math.FractionControl)instance).Numerator;
            }
void set_1_FractionControl_Numerator(object instance, object Value) {
                ((global::QuadeLia.Extensions.Math.FractionControl)instance).Numerator = (global::System.String) Value;
            }
object get_2_FractionControl_Denominator(object instance) {
                return ((global::QuadeLia.Extensions.Math.FractionControl)instance).Denominator;
            }
void set_2_FractionControl_Denominator(object instance, object Value) {
                ((global::QuadeLia.Extensions.Math.FractionControl)instance).Denominator = (global::System.String) Value;
            }
object get_3_FractionControl_BaseFontSize(object instance) {
                return ((global::QuadeLia.Extensions.Math.FractionControl)instance).BaseFontSize;
            }
void set_3_FractionControl_BaseFontSize(object instance, object Value) {
                ((global::QuadeLia.Extensions.Math.FractionControl)instance).BaseFontSize = (global::System.Double) Value;
            }
object get_4_FractionControl_TextScaleFactor(object instance) {
                return ((global::QuadeLia.Extensions.Math.FractionControl)instance).TextScaleFactor;
            }
void set_4_FractionControl_TextScaleFactor(object instance, object Value) {
                ((global::QuadeLia.Extensions.Math.FractionControl)instance).TextScaleFactor = (global::System.Double) Value;
            }
object get_5_FractionControl_FractionIdentifier(object instance) {
                return ((global::QuadeLia.Extensions.Math.FractionControl)instance).FractionIdentifier;
            }
object get_6_MathExpressionControl_MathExpression(object instance) {
                return ((global::QuadeLia.Extensions.Math.MathExpressionControl)instance).MathExpression;
            }
void set_6_MathExpressionControl_MathExpression(object instance, object Value) {
                ((global::QuadeLia.Extensions.Math.MathExpressionControl)instance).MathExpression = (global::QuadeLia.Extensions.Math.MathExpression)Value;
            }
object get_7_MathExpressionControl_BaseFontSize(object instance) {
                return ((global::QuadeLia.Extensions.Math.MathExpressionControl)instance).BaseFontSize;
            }
void set_7_MathExpressionControl_BaseFontSize(object instance, object Value) {
                ((global::QuadeLia.Extensions.Math.MathExpressionControl)instance).BaseFontSize = (global::System.Double) Value;
            }
object get_8_MathExpressionControl_TextScaleFactor(object instance) {
                return ((global::QuadeLia.Extensions.Math.MathExpressionControl)instance).TextScaleFactor;
            }
void set_8_MathExpressionControl_TextScaleFactor(object instance, object Value) {
                ((global::QuadeLia.Extensions.Math.MathExpressionControl)instance).TextScaleFactor = (global::System.Double) Value;
            }
object get_9_MatrixControl_Elements(object instance) {
                return ((global::QuadeLia.Extensions.Math.MatrixControl)instance).Elements;
            }
void set_9_MatrixControl_Elements(object instance, object Value) {
                ((global::QuadeLia.Extensions.Math.MatrixControl)instance).Elements = (global::System.String[][])Value;
            }
object get_10_Array_IsFixedSize(object instance) {
                return ((global::System.Array)instance).IsFixedSize;
            }
object get_11_Array_IsReadOnly(object instance) {
                return ((global::System.Array)instance).IsReadOnly;
            }
object get_12_Array_IsSynchronized(object instance) {
                return ((global::System.Array)instance).IsSynchronized;
            }
object get_13_Array_Length(object instance) {
                return ((global::System.Array)instance).Length;
            }
object get_14_Array_LongLength(object instance) {
                return ((global::System.Array)instance).LongLength;
            }
object get_15_Array_Rank(object instance) {
                return ((global::System.Array)instance).Rank;
            }
object get_16_Array_SyncRoot(object instance) {
                return ((global::System.Array)instance).SyncRoot;
            }
object get_17_MatrixControl_BaseFontSize(object instance) {
                return ((global::QuadeLia.Extensions.Math.MatrixControl)instance).BaseFontSize;
            }
void set_17_MatrixControl_BaseFontSize(object instance, object Value) {
                ((global::QuadeLia.Extensions.Math.MatrixControl)instance).BaseFontSize = (global::System.Double) Value;
            }
object get_18_MatrixControl_TextScaleFactor(object instance) {
                return ((global::QuadeLia.Extensions.Math.MatrixControl)instance).TextScaleFactor;
            }
void set_18_MatrixControl_TextScaleFactor(object instance, object Value) {
                ((global::QuadeLia.Extensions.Math.MatrixControl)instance).TextScaleFactor = (global::System.Double) Value;
            }
object get_19_MatrixControl_Dimensions(object instance) {
                return ((global::QuadeLia.Extensions.Math.MatrixControl)instance).Dimensions;
            }
object get_20_MatrixControl_RequiredFitScale(object instance) {
                return ((global::QuadeLia.Extensions.Math.MatrixControl)instance).RequiredFitScale;
            }
object get_21_MatrixControl_RenderedFontSize(object instance) {
                return ((global::QuadeLia.Extensions.Math.MatrixControl)instance).RenderedFontSize;
            }
object get_22_MatrixControl_ContentScale(object instance) {
                return ((global::QuadeLia.Extensions.Math.MatrixControl)instance).ContentScale;
            }
object get_23_AccountView_UseOnboardingAuthLayout(object instance) {
                return ((global::QuadeLia.Views.AccountView)instance).UseOnboardingAuthLayout;
            }
void set_23_AccountView_UseOnboardingAuthLayout(object instance, object Value) {
                ((global::QuadeLia.Views.AccountView)instance).UseOnboardingAuthLayout = (global::System.Boolean) Value;
            }
object get_24_InfoBar_Content(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content;
            }
void set_24_InfoBar_Content(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content = Value;
            }
object get_25_InfoBar_IsOpen(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen;
            }
void set_25_InfoBar_IsOpen(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen = (global::System.Boolean) Value;
            }
object get_26_InfoBar_ActionButton(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton;
            }
void set_26_InfoBar_ActionButton(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)Value;
            }
object get_27_InfoBar_CloseButtonCommand(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand;
            }
void set_27_InfoBar_CloseButtonCommand(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand)Value;
            }
object get_28_InfoBar_CloseButtonCommandParameter(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter;
            }
void set_28_InfoBar_CloseButtonCommandParameter(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter = Value;
            }
object get_29_InfoBar_CloseButtonStyle(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle;
            }
void set_29_InfoBar_CloseButtonStyle(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
            }
object get_30_InfoBar_ContentTemplate(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate;
            }
void set_30_InfoBar_ContentTemplate(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
            }
object get_31_InfoBar_IconSource(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource;
            }
void set_31_InfoBar_IconSource(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
            }
object get_32_InfoBar_IsClosable(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable;
            }
void set_32_InfoBar_IsClosable(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable = (global::System.Boolean) Value;
            }
object get_33_InfoBar_IsIconVisible(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible;
            }
void set_33_InfoBar_IsIconVisible(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible = (global::System.Boolean) Value;
            }
object get_34_InfoBar_Message(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message;
            }
void set_34_InfoBar_Message(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message = (global::System.String) Value;
            }
object get_35_InfoBar_Severity(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity;
            }
void set_35_InfoBar_Severity(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)Value;
            }
object get_36_InfoBar_TemplateSettings(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).TemplateSettings;
            }
object get_37_InfoBar_Title(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title;
            }
void set_37_InfoBar_Title(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title = (global::System.String) Value;
            }
object get_38_SyllabusView_ViewModel(object instance) {
                return ((global::QuadeLia.Views.SyllabusView)instance).ViewModel;
            }
object get_39_LessonSelectionView_ViewModel(object instance) {
                return ((global::QuadeLia.Views.LessonSelectionView)instance).ViewModel;
            }
object get_40_LessonView_ViewModel(object instance) {
                return ((global::QuadeLia.Views.LessonView)instance).ViewModel;
            }
object get_41_FlashcardSelection_ViewModel(object instance) {
                return ((global::QuadeLia.Views.FlashcardSelection)instance).ViewModel;
            }
object get_42_FlashcardView_ViewModel(object instance) {
                return ((global::QuadeLia.Views.FlashcardView)instance).ViewModel;
            }
object get_43_TestsView_ViewModel(object instance) {
                return ((global::QuadeLia.Views.TestsView)instance).ViewModel;
            }
object get_44_UserProgressView_ViewModel(object instance) {
                return ((global::QuadeLia.Views.UserProgressView)instance).ViewModel;
            }
object get_45_ConsultationBookingView_Countries(object instance) {
                return ((global::QuadeLia.Views.ConsultationBookingView)instance).Countries;
            }
object get_46_CountryCode_Name(object instance) {
                return ((global::QuadeLia.Models.CountryCode)instance).Name;
            }
void set_46_CountryCode_Name(object instance, object Value) {
                ((global::QuadeLia.Models.CountryCode)instance).Name = (global::System.String) Value;
            }
object get_47_CountryCode_Code(object instance) {
                return ((global::QuadeLia.Models.CountryCode)instance).Code;
            }
void set_47_CountryCode_Code(object instance, object Value) {
                ((global::QuadeLia.Models.CountryCode)instance).Code = (global::System.String) Value;
            }
object get_48_CountryCode_Flag(object instance) {
                return ((global::QuadeLia.Models.CountryCode)instance).Flag;
            }
void set_48_CountryCode_Flag(object instance, object Value) {
                ((global::QuadeLia.Models.CountryCode)instance).Flag = (global::System.String) Value;
            }
object get_49_CountryCode_Iso2(object instance) {
                return ((global::QuadeLia.Models.CountryCode)instance).Iso2;
            }
void set_49_CountryCode_Iso2(object instance, object Value) {
                ((global::QuadeLia.Models.CountryCode)instance).Iso2 = (global::System.String) Value;
            }
object get_50_CountryCode_FormattedCode(object instance) {
                return ((global::QuadeLia.Models.CountryCode)instance).FormattedCode;
            }
object get_51_CountryCode_FlagUrl(object instance) {
                return ((global::QuadeLia.Models.CountryCode)instance).FlagUrl;
            }
object get_52_CountryCode_DisplayText(object instance) {
                return ((global::QuadeLia.Models.CountryCode)instance).DisplayText;
            }
object get_53_ConsultationBookingView_TimeZones(object instance) {
                return ((global::QuadeLia.Views.ConsultationBookingView)instance).TimeZones;
            }
object get_54_TimeZoneDisplayItem_IsHeader(object instance) {
                return ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).IsHeader;
            }
void set_54_TimeZoneDisplayItem_IsHeader(object instance, object Value) {
                ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).IsHeader = (global::System.Boolean) Value;
            }
object get_55_TimeZoneDisplayItem_HeaderText(object instance) {
                return ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).HeaderText;
            }
void set_55_TimeZoneDisplayItem_HeaderText(object instance, object Value) {
                ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).HeaderText = (global::System.String) Value;
            }
object get_56_TimeZoneDisplayItem_TimeZone(object instance) {
                return ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).TimeZone;
            }
void set_56_TimeZoneDisplayItem_TimeZone(object instance, object Value) {
                ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).TimeZone = (global::QuadeLia.Models.TimeZoneOption)Value;
            }
object get_57_TimeZoneDisplayItem_IsEnabled(object instance) {
                return ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).IsEnabled;
            }
object get_58_TimeZoneDisplayItem_DisplayText(object instance) {
                return ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).DisplayText;
            }
object get_59_TimeZoneDisplayItem_CurrentTime(object instance) {
                return ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).CurrentTime;
            }
object get_60_TimeZoneDisplayItem_ForegroundColor(object instance) {
                return ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).ForegroundColor;
            }
object get_61_TimeZoneDisplayItem_FontWeight(object instance) {
                return ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).FontWeight;
            }
object get_62_TimeZoneDisplayItem_FontSize(object instance) {
                return ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).FontSize;
            }
object get_63_TimeZoneDisplayItem_TextAlignment(object instance) {
                return ((global::QuadeLia.Models.TimeZoneDisplayItem)instance).TextAlignment;
            }
object get_64_ConsultationBookingView_ContactInfo(object instance) {
                return ((global::QuadeLia.Views.ConsultationBookingView)instance).ContactInfo;
            }
void set_64_ConsultationBookingView_ContactInfo(object instance, object Value) {
                ((global::QuadeLia.Views.ConsultationBookingView)instance).ContactInfo = (global::QuadeLia.Models.ContactInfo)Value;
            }
object get_65_MainWindow_ViewModel(object instance) {
                return ((global::QuadeLia.MainWindow)instance).ViewModel;
            }
object get_66_ProgressRing_IsActive(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
            }
void set_66_ProgressRing_IsActive(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (global::System.Boolean) Value;
            }
object get_67_ProgressRing_IsIndeterminate(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
            }
void set_67_ProgressRing_IsIndeterminate(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (global::System.Boolean) Value;
            }
object get_68_ProgressRing_Maximum(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
            }
void set_68_ProgressRing_Maximum(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (global::System.Double) Value;
            }
object get_69_ProgressRing_Minimum(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
            }
void set_69_ProgressRing_Minimum(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (global::System.Double) Value;
            }
object get_70_ProgressRing_TemplateSettings(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
            }
object get_71_ProgressRing_Value(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
            }
void set_71_ProgressRing_Value(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (global::System.Double) Value;
            }
object get_72_AccountSettingsView_CurrentGuestAuthMode(object instance) {
                return ((global::QuadeLia.Views.AccountSettingsView)instance).CurrentGuestAuthMode;
            }
object get_73_AccountSettingsView_UseOnboardingAuthLayout(object instance) {
                return ((global::QuadeLia.Views.AccountSettingsView)instance).UseOnboardingAuthLayout;
            }
void set_73_AccountSettingsView_UseOnboardingAuthLayout(object instance, object Value) {
                ((global::QuadeLia.Views.AccountSettingsView)instance).UseOnboardingAuthLayout = (global::System.Boolean) Value;
            }
object get_74_PostConsultationBookingView_ViewModel(object instance) {
                return ((global::QuadeLia.Views.Coaching.PostConsultationBookingView.PostConsultationBookingView)instance).ViewModel;
            }
void set_74_PostConsultationBookingView_ViewModel(object instance, object Value) {
                ((global::QuadeLia.Views.Coaching.PostConsultationBookingView.PostConsultationBookingView)instance).ViewModel = (global::QuadeLia.ViewModels.PostConsultationBookingViewModel)Value;
            }
object get_75_StringNullOrEmptyToVisibilityConverter_Invert(object instance) {
                return ((global::QuadeLia.Converters.StringNullOrEmptyToVisibilityConverter)instance).Invert;
            }
void set_75_StringNullOrEmptyToVisibilityConverter_Invert(object instance, object Value) {
                ((global::QuadeLia.Converters.StringNullOrEmptyToVisibilityConverter)instance).Invert = (global::System.Boolean) Value;
            }
object get_76_DetailRow_Title(object instance) {
                return ((global::QuadeLia.Views.Coaching.PostConsultationBookingView.DetailRow)instance).Title;
            }
void set_76_DetailRow_Title(object instance, object Value) {
                ((global::QuadeLia.Views.Coaching.PostConsultationBookingView.DetailRow)instance).Title = (global::System.String) Value;
            }
object get_77_DetailRow_Value(object instance) {
                return ((global::QuadeLia.Views.Coaching.PostConsultationBookingView.DetailRow)instance).Value;
            }
void set_77_DetailRow_Value(object instance, object Value) {
                ((global::QuadeLia.Views.Coaching.PostConsultationBookingView.DetailRow)instance).Value = (global::System.String) Value;
            }
object get_78_ProgressBar_IsIndeterminate(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate;
            }
void set_78_ProgressBar_IsIndeterminate(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate = (global::System.Boolean) Value;
            }
object get_79_ProgressBar_ShowError(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError;
            }
void set_79_ProgressBar_ShowError(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError = (global::System.Boolean) Value;
            }
object get_80_ProgressBar_ShowPaused(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused;
            }
void set_80_ProgressBar_ShowPaused(object instance, object Value) {
                ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused = (global::System.Boolean) Value;
            }
object get_81_ProgressBar_TemplateSettings(object instance) {
                return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).TemplateSettings;
            }
object get_82_CloudView_CloudType(object instance) {
                return ((global::QuadeLia.Views.Controls.CloudView)instance).CloudType;
            }
void set_82_CloudView_CloudType(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.CloudView)instance).CloudType = (global::QuadeLia.Views.Controls.CloudView.CloudVisualType)Value;
            }
object get_83_CloudView_CloudSize(object instance) {
                return ((global::QuadeLia.Views.Controls.CloudView)instance).CloudSize;
            }
void set_83_CloudView_CloudSize(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.CloudView)instance).CloudSize = (global::System.Double) Value;
            }
object get_84_CloudView_CloudLayer(object instance) {
                return ((global::QuadeLia.Views.Controls.CloudView)instance).CloudLayer;
            }
void set_84_CloudView_CloudLayer(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.CloudView)instance).CloudLayer = (global::System.Int32) Value;
            }
object get_85_DifficultyProgressBarMulti_TotalQuestionsAnswered(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).TotalQuestionsAnswered;
            }
void set_85_DifficultyProgressBarMulti_TotalQuestionsAnswered(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).TotalQuestionsAnswered = (global::System.Int32) Value;
            }
object get_86_DifficultyProgressBarMulti_EasyCorrect(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrect;
            }
void set_86_DifficultyProgressBarMulti_EasyCorrect(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrect = (global::System.Int32) Value;
            }
object get_87_DifficultyProgressBarMulti_EasyIncorrect(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrect;
            }
void set_87_DifficultyProgressBarMulti_EasyIncorrect(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrect = (global::System.Int32) Value;
            }
object get_88_DifficultyProgressBarMulti_ModerateCorrect(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrect;
            }
void set_88_DifficultyProgressBarMulti_ModerateCorrect(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrect = (global::System.Int32) Value;
            }
object get_89_DifficultyProgressBarMulti_ModerateIncorrect(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrect;
            }
void set_89_DifficultyProgressBarMulti_ModerateIncorrect(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrect = (global::System.Int32) Value;
            }
object get_90_DifficultyProgressBarMulti_HardCorrect(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrect;
            }
void set_90_DifficultyProgressBarMulti_HardCorrect(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrect = (global::System.Int32) Value;
            }
object get_91_DifficultyProgressBarMulti_HardIncorrect(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrect;
            }
void set_91_DifficultyProgressBarMulti_HardIncorrect(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrect = (global::System.Int32) Value;
            }
object get_92_DifficultyProgressBarMulti_VeryHardCorrect(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrect;
            }
void set_92_DifficultyProgressBarMulti_VeryHardCorrect(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrect = (global::System.Int32) Value;
            }
object get_93_DifficultyProgressBarMulti_VeryHardIncorrect(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrect;
            }
void set_93_DifficultyProgressBarMulti_VeryHardIncorrect(object instance, object Value) {
                ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrect = (global::System.Int32) Value;
            }
object get_94_DifficultyProgressBarMulti_EasyCorrectHeight(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrectHeight;
            }
object get_95_DifficultyProgressBarMulti_EasyIncorrectHeight(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrectHeight;
            }
object get_96_DifficultyProgressBarMulti_EasyGreenBarCornerRadius(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).EasyGreenBarCornerRadius;
            }
object get_97_DifficultyProgressBarMulti_EasyRedBarCornerRadius(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).EasyRedBarCornerRadius;
            }
object get_98_DifficultyProgressBarMulti_EasyCorrectVisibility(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).EasyCorrectVisibility;
            }
object get_99_DifficultyProgressBarMulti_EasyIncorrectVisibility(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).EasyIncorrectVisibility;
            }
object get_100_DifficultyProgressBarMulti_ModerateCorrectHeight(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrectHeight;
            }
object get_101_DifficultyProgressBarMulti_ModerateIncorrectHeight(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrectHeight;
            }
object get_102_DifficultyProgressBarMulti_ModerateGreenBarCornerRadius(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).ModerateGreenBarCornerRadius;
            }
object get_103_DifficultyProgressBarMulti_ModerateRedBarCornerRadius(object instance) {
                return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).ModerateRedBarCornerRadius;
            }
    }
}
