namespace QuadeLia.QuadeLia_XamlTypeInfo
{
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::Microsoft.UI.Xaml.Navigation;
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    
    partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlTypeInstance = null;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type realType = _typeTable[typeIndex];
            
            switch (typeIndex)
            {
                case 0: // Microsoft.UI.Xaml.Controls.XamlControlsResources
                    XamlUserType userType0 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                    userType0.Activator = new Activator(Activate_0_XamlControlsResources);
                    userType0.AddMemberName("UseCompactResources");
                    userType0.StaticInitializer = new StaticInitializer(StaticInitializer_0_XamlControlsResources);
                    userType0.DictionaryAdd = new AddToDictionary(MapAdd_0_XamlControlsResources);
                    xamlTypeInstance = userType0;
                    break;
                    
                case 1:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 2:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 3:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 4: // QuadeLia.Converters.NavigationButtonForegroundConverter
                    XamlUserType userType4 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType4.Activator = new Activator(Activate_4_NavigationButtonForegroundConverter);
                    userType4.StaticInitializer = new StaticInitializer(StaticInitializer_4_NavigationButtonForegroundConverter);
                    userType4.SetIsLocalType();
                    xamlTypeInstance = userType4;
                    break;
                    
                case 5: // QuadeLia.Converters.BoolToVisibilityConverter
                    XamlUserType userType5 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType5.Activator = new Activator(Activate_5_BoolToVisibilityConverter);
                    userType5.StaticInitializer = new StaticInitializer(StaticInitializer_5_BoolToVisibilityConverter);
                    userType5.SetIsLocalType();
                    xamlTypeInstance = userType5;
                    break;
                    
                case 6: // QuadeLia.Converters.InvertedBoolToVisibilityConverter
                    XamlUserType userType6 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType6.Activator = new Activator(Activate_6_InvertedBoolToVisibilityConverter);
                    userType6.StaticInitializer = new StaticInitializer(StaticInitializer_6_InvertedBoolToVisibilityConverter);
                    userType6.SetIsLocalType();
                    xamlTypeInstance = userType6;
                    break;
                    
                case 7: // QuadeLia.Converters.HexToBrushConverter
                    XamlUserType userType7 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType7.Activator = new Activator(Activate_7_HexToBrushConverter);
                    userType7.StaticInitializer = new StaticInitializer(StaticInitializer_7_HexToBrushConverter);
                    userType7.SetIsLocalType();
                    xamlTypeInstance = userType7;
                    break;
                    
                case 8: // QuadeLia.Converters.DateTimeToStringConverter
                    XamlUserType userType8 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType8.Activator = new Activator(Activate_8_DateTimeToStringConverter);
                    userType8.StaticInitializer = new StaticInitializer(StaticInitializer_8_DateTimeToStringConverter);
                    userType8.SetIsLocalType();
                    xamlTypeInstance = userType8;
                    break;
                    
                case 9: // QuadeLia.Converters.CellHexToAppBrushConverter
                    XamlUserType userType9 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType9.Activator = new Activator(Activate_9_CellHexToAppBrushConverter);
                    userType9.StaticInitializer = new StaticInitializer(StaticInitializer_9_CellHexToAppBrushConverter);
                    userType9.SetIsLocalType();
                    xamlTypeInstance = userType9;
                    break;
                    
                case 10:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 11: // QuadeLia.Views.Controls.FractionControl
                    XamlUserType userType11 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType11.Activator = new Activator(Activate_11_FractionControl);
                    userType11.AddMemberName("Numerator");
                    userType11.AddMemberName("Denominator");
                    userType11.AddMemberName("BaseFontSize");
                    userType11.AddMemberName("TextScaleFactor");
                    userType11.AddMemberName("FractionIdentifier");
                    userType11.StaticInitializer = new StaticInitializer(StaticInitializer_11_FractionControl);
                    userType11.SetIsLocalType();
                    xamlTypeInstance = userType11;
                    break;
                    
                case 12:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 13:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 14:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 15: // QuadeLia.Views.Controls.MathExpressionControl
                    XamlUserType userType15 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType15.Activator = new Activator(Activate_15_MathExpressionControl);
                    userType15.AddMemberName("MathExpression");
                    userType15.AddMemberName("BaseFontSize");
                    userType15.AddMemberName("TextScaleFactor");
                    userType15.StaticInitializer = new StaticInitializer(StaticInitializer_15_MathExpressionControl);
                    userType15.SetIsLocalType();
                    xamlTypeInstance = userType15;
                    break;
                    
                case 16: // QuadeLia.Views.Controls.MathExpressionControl/MathExpression
                    XamlUserType userType16 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType16.StaticInitializer = new StaticInitializer(StaticInitializer_16_MathExpression);
                    userType16.SetIsLocalType();
                    userType16.SetIsReturnTypeStub();
                    xamlTypeInstance = userType16;
                    break;
                    
                case 17: // QuadeLia.Views.Controls.MatrixControl
                    XamlUserType userType17 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType17.Activator = new Activator(Activate_17_MatrixControl);
                    userType17.AddMemberName("Elements");
                    userType17.AddMemberName("BaseFontSize");
                    userType17.AddMemberName("TextScaleFactor");
                    userType17.AddMemberName("Dimensions");
                    userType17.AddMemberName("RequiredFitScale");
                    userType17.AddMemberName("RenderedFontSize");
                    userType17.AddMemberName("ContentScale");
                    userType17.StaticInitializer = new StaticInitializer(StaticInitializer_17_MatrixControl);
                    userType17.SetIsLocalType();
                    xamlTypeInstance = userType17;
                    break;
                    
                case 18:
                    XamlUserType userType18 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Array"));
                    userType18.SetIsReturnTypeStub();
                    xamlTypeInstance = userType18;
                    break;
                    
                case 19: // System.Array
                    XamlUserType userType19 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType19.StaticInitializer = new StaticInitializer(StaticInitializer_19_Array);
                    userType19.AddMemberName("IsFixedSize");
                    userType19.AddMemberName("IsReadOnly");
                    userType19.AddMemberName("IsSynchronized");
                    userType19.AddMemberName("Length");
                    userType19.AddMemberName("LongLength");
                    userType19.AddMemberName("Rank");
                    userType19.AddMemberName("SyncRoot");
                    xamlTypeInstance = userType19;
                    break;
                    
                case 20:
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Array"));
                    break;
                    
                case 21:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 22:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 23: // QuadeLia.Views.Utils.GlobalModalHost
                    XamlUserType userType23 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType23.Activator = new Activator(Activate_23_GlobalModalHost);
                    userType23.StaticInitializer = new StaticInitializer(StaticInitializer_23_GlobalModalHost);
                    userType23.SetIsLocalType();
                    xamlTypeInstance = userType23;
                    break;
                    
                case 24: // QuadeLia.Views.Utils.AppUpdateNotificationView
                    XamlUserType userType24 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType24.Activator = new Activator(Activate_24_AppUpdateNotificationView);
                    userType24.StaticInitializer = new StaticInitializer(StaticInitializer_24_AppUpdateNotificationView);
                    userType24.SetIsLocalType();
                    xamlTypeInstance = userType24;
                    break;
                    
                case 25: // QuadeLia.Views.Utils.HelpSupportView
                    XamlUserType userType25 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType25.Activator = new Activator(Activate_25_HelpSupportView);
                    userType25.StaticInitializer = new StaticInitializer(StaticInitializer_25_HelpSupportView);
                    userType25.SetIsLocalType();
                    xamlTypeInstance = userType25;
                    break;
                    
                case 26: // AccountView
                    XamlUserType userType26 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType26.Activator = new Activator(Activate_26_AccountView);
                    userType26.AddMemberName("UseOnboardingAuthLayout");
                    userType26.StaticInitializer = new StaticInitializer(StaticInitializer_26_AccountView);
                    userType26.SetIsLocalType();
                    xamlTypeInstance = userType26;
                    break;
                    
                case 27: // Microsoft.UI.Xaml.Controls.InfoBar
                    XamlUserType userType27 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType27.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                    userType27.Activator = new Activator(Activate_27_InfoBar);
                    userType27.AddMemberName("Content");
                    userType27.AddMemberName("IsOpen");
                    userType27.AddMemberName("ActionButton");
                    userType27.AddMemberName("CloseButtonCommand");
                    userType27.AddMemberName("CloseButtonCommandParameter");
                    userType27.AddMemberName("CloseButtonStyle");
                    userType27.AddMemberName("ContentTemplate");
                    userType27.AddMemberName("IconSource");
                    userType27.AddMemberName("IsClosable");
                    userType27.AddMemberName("IsIconVisible");
                    userType27.AddMemberName("Message");
                    userType27.AddMemberName("Severity");
                    userType27.AddMemberName("TemplateSettings");
                    userType27.AddMemberName("Title");
                    userType27.StaticInitializer = new StaticInitializer(StaticInitializer_27_InfoBar);
                    xamlTypeInstance = userType27;
                    break;
                    
                case 28:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 29:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 30: // System.Windows.Input.ICommand
                    XamlUserType userType30 = new XamlUserType(this, typeName, realType, null);
                    userType30.StaticInitializer = new StaticInitializer(StaticInitializer_30_ICommand);
                    userType30.SetIsReturnTypeStub();
                    xamlTypeInstance = userType30;
                    break;
                    
                case 31:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 32:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 33:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 34: // Microsoft.UI.Xaml.Controls.InfoBarSeverity
                    XamlUserType userType34 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Enum"));
                    userType34.AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                    userType34.AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                    userType34.AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                    userType34.AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    userType34.StaticInitializer = new StaticInitializer(StaticInitializer_34_InfoBarSeverity);
                    xamlTypeInstance = userType34;
                    break;
                    
                case 35: // System.Enum
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.ValueType")) { StaticInitializer = new StaticInitializer(StaticInitializer_35_Enum) };
                    break;
                    
                case 36: // System.ValueType
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object")) { StaticInitializer = new StaticInitializer(StaticInitializer_36_ValueType) };
                    break;
                    
                case 37: // Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings
                    XamlUserType userType37 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType37.StaticInitializer = new StaticInitializer(StaticInitializer_37_InfoBarTemplateSettings);
                    userType37.SetIsReturnTypeStub();
                    xamlTypeInstance = userType37;
                    break;
                    
                case 38:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 39: // QuadeLia.Views.Controls.SyllabusView
                    XamlUserType userType39 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType39.Activator = new Activator(Activate_39_SyllabusView);
                    userType39.AddMemberName("ViewModel");
                    userType39.StaticInitializer = new StaticInitializer(StaticInitializer_39_SyllabusView);
                    userType39.SetIsLocalType();
                    xamlTypeInstance = userType39;
                    break;
                    
                case 40: // QuadeLia.Views.Controls.SyllabusViewModel
                    XamlUserType userType40 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType40.StaticInitializer = new StaticInitializer(StaticInitializer_40_SyllabusViewModel);
                    userType40.SetIsLocalType();
                    userType40.SetIsReturnTypeStub();
                    xamlTypeInstance = userType40;
                    break;
                    
                case 41: // CommunityToolkit.Mvvm.ComponentModel.ObservableObject
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object")) { StaticInitializer = new StaticInitializer(StaticInitializer_41_ObservableObject) };
                    break;
                    
                case 42: // QuadeLia.Views.Controls.LessonSelectionView
                    XamlUserType userType42 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType42.Activator = new Activator(Activate_42_LessonSelectionView);
                    userType42.AddMemberName("ViewModel");
                    userType42.StaticInitializer = new StaticInitializer(StaticInitializer_42_LessonSelectionView);
                    userType42.SetIsLocalType();
                    xamlTypeInstance = userType42;
                    break;
                    
                case 43: // QuadeLia.Views.Controls.LessonSelectionViewModel
                    XamlUserType userType43 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType43.StaticInitializer = new StaticInitializer(StaticInitializer_43_LessonSelectionViewModel);
                    userType43.SetIsLocalType();
                    userType43.SetIsReturnTypeStub();
                    xamlTypeInstance = userType43;
                    break;
                    
                case 44: // QuadeLia.Views.Controls.LessonView
                    XamlUserType userType44 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType44.Activator = new Activator(Activate_44_LessonView);
                    userType44.AddMemberName("ViewModel");
                    userType44.StaticInitializer = new StaticInitializer(StaticInitializer_44_LessonView);
                    userType44.SetIsLocalType();
                    xamlTypeInstance = userType44;
                    break;
                    
                case 45: // QuadeLia.Views.Controls.LessonViewModel
                    XamlUserType userType45 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType45.StaticInitializer = new StaticInitializer(StaticInitializer_45_LessonViewModel);
                    userType45.SetIsLocalType();
                    userType45.SetIsReturnTypeStub();
                    xamlTypeInstance = userType45;
                    break;
                    
                case 46: // QuadeLia.Views.Controls.FlashcardSelection
                    XamlUserType userType46 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType46.Activator = new Activator(Activate_46_FlashcardSelection);
                    userType46.AddMemberName("ViewModel");
                    userType46.StaticInitializer = new StaticInitializer(StaticInitializer_46_FlashcardSelection);
                    userType46.SetIsLocalType();
                    xamlTypeInstance = userType46;
                    break;
                    
                case 47: // QuadeLia.Views.Controls.FlashcardSelectionViewModel
                    XamlUserType userType47 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType47.StaticInitializer = new StaticInitializer(StaticInitializer_47_FlashcardSelectionViewModel);
                    userType47.SetIsLocalType();
                    userType47.SetIsReturnTypeStub();
                    xamlTypeInstance = userType47;
                    break;
                    
                case 48: // QuadeLia.Views.Controls.FlashcardView
                    XamlUserType userType48 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType48.Activator = new Activator(Activate_48_FlashcardView);
                    userType48.AddMemberName("ViewModel");
                    userType48.StaticInitializer = new StaticInitializer(StaticInitializer_48_FlashcardView);
                    userType48.SetIsLocalType();
                    xamlTypeInstance = userType48;
                    break;
                    
                case 49: // QuadeLia.Views.Controls.FlashcardViewModel
                    XamlUserType userType49 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType49.StaticInitializer = new StaticInitializer(StaticInitializer_49_FlashcardViewModel);
                    userType49.SetIsLocalType();
                    userType49.SetIsReturnTypeStub();
                    xamlTypeInstance = userType49;
                    break;
                    
                case 50: // QuadeLia.Views.Controls.TestsView
                    XamlUserType userType50 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType50.Activator = new Activator(Activate_50_TestsView);
                    userType50.AddMemberName("ViewModel");
                    userType50.StaticInitializer = new StaticInitializer(StaticInitializer_50_TestsView);
                    userType50.SetIsLocalType();
                    xamlTypeInstance = userType50;
                    break;
                    
                case 51: // QuadeLia.Views.Controls.TestsViewModel
                    XamlUserType userType51 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType51.StaticInitializer = new StaticInitializer(StaticInitializer_51_TestsViewModel);
                    userType51.SetIsLocalType();
                    userType51.SetIsReturnTypeStub();
                    xamlTypeInstance = userType51;
                    break;
                    
                case 52: // QuadeLia.Views.Controls.UserProgressView
                    XamlUserType userType52 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType52.Activator = new Activator(Activate_52_UserProgressView);
                    userType52.AddMemberName("ViewModel");
                    userType52.StaticInitializer = new StaticInitializer(StaticInitializer_52_UserProgressView);
                    userType52.SetIsLocalType();
                    xamlTypeInstance = userType52;
                    break;
                    
                case 53: // QuadeLia.Views.Controls.UserProgressViewModel
                    XamlUserType userType53 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType53.StaticInitializer = new StaticInitializer(StaticInitializer_53_UserProgressViewModel);
                    userType53.SetIsLocalType();
                    userType53.SetIsReturnTypeStub();
                    xamlTypeInstance = userType53;
                    break;
                    
                case 54: // QuadeLia.Views.Controls.CoachingView
                    XamlUserType userType54 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType54.Activator = new Activator(Activate_54_CoachingView);
                    userType54.StaticInitializer = new StaticInitializer(StaticInitializer_54_CoachingView);
                    userType54.SetIsLocalType();
                    xamlTypeInstance = userType54;
                    break;
                    
                case 55: // QuadeLia.Views.Controls.ConsultationBookingView
                    XamlUserType userType55 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType55.Activator = new Activator(Activate_55_ConsultationBookingView);
                    userType55.AddMemberName("Countries");
                    userType55.AddMemberName("TimeZones");
                    userType55.AddMemberName("ContactInfo");
                    userType55.StaticInitializer = new StaticInitializer(StaticInitializer_55_ConsultationBookingView);
                    userType55.SetIsLocalType();
                    xamlTypeInstance = userType55;
                    break;
                    
                case 56: // System.Collections.Generic.List`1<QuadeLia.Views.Controls.ConsultationBookingView/CountryCode>
                    XamlUserType userType56 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType56.StaticInitializer = new StaticInitializer(StaticInitializer_56_List);
                    userType56.CollectionAdd = new AddToCollection(VectorAdd_56_List);
                    userType56.SetIsReturnTypeStub();
                    xamlTypeInstance = userType56;
                    break;
                    
                case 57: // QuadeLia.Views.Controls.ConsultationBookingView/CountryCode
                    XamlUserType userType57 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType57.Activator = new Activator(Activate_57_CountryCode);
                    userType57.AddMemberName("Name");
                    userType57.AddMemberName("Code");
                    userType57.AddMemberName("Flag");
                    userType57.AddMemberName("Iso2");
                    userType57.AddMemberName("FormattedCode");
                    userType57.AddMemberName("FlagUrl");
                    userType57.AddMemberName("DisplayText");
                    userType57.StaticInitializer = new StaticInitializer(StaticInitializer_57_CountryCode);
                    userType57.SetIsLocalType();
                    xamlTypeInstance = userType57;
                    break;
                    
                case 58: // System.Collections.Generic.List`1<QuadeLia.Views.Controls.ConsultationBookingView/TimeZoneDisplayItem>
                    XamlUserType userType58 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType58.StaticInitializer = new StaticInitializer(StaticInitializer_58_List);
                    userType58.CollectionAdd = new AddToCollection(VectorAdd_58_List);
                    userType58.SetIsReturnTypeStub();
                    xamlTypeInstance = userType58;
                    break;
                    
                case 59: // QuadeLia.Views.Controls.ConsultationBookingView/TimeZoneDisplayItem
                    XamlUserType userType59 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType59.Activator = new Activator(Activate_59_TimeZoneDisplayItem);
                    userType59.AddMemberName("IsHeader");
                    userType59.AddMemberName("HeaderText");
                    userType59.AddMemberName("TimeZone");
                    userType59.AddMemberName("IsEnabled");
                    userType59.AddMemberName("DisplayText");
                    userType59.AddMemberName("CurrentTime");
                    userType59.AddMemberName("ForegroundColor");
                    userType59.AddMemberName("FontWeight");
                    userType59.AddMemberName("FontSize");
                    userType59.AddMemberName("TextAlignment");
                    userType59.StaticInitializer = new StaticInitializer(StaticInitializer_59_TimeZoneDisplayItem);
                    userType59.SetIsLocalType();
                    xamlTypeInstance = userType59;
                    break;
                    
                case 60: // QuadeLia.Views.Controls.ConsultationBookingView/TimeZoneOption
                    XamlUserType userType60 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType60.StaticInitializer = new StaticInitializer(StaticInitializer_60_TimeZoneOption);
                    userType60.SetIsLocalType();
                    userType60.SetIsReturnTypeStub();
                    xamlTypeInstance = userType60;
                    break;
                    
                case 61: // QuadeLia.Views.Controls.ConsultationBookingView/ContactInfo
                    XamlUserType userType61 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType61.StaticInitializer = new StaticInitializer(StaticInitializer_61_ContactInfo);
                    userType61.SetIsLocalType();
                    userType61.SetIsReturnTypeStub();
                    xamlTypeInstance = userType61;
                    break;
                    
                case 62: // QuadeLia.Views.MainWindow
                    XamlUserType userType62 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                    userType62.Activator = new Activator(Activate_62_MainWindow);
                    userType62.AddMemberName("ViewModel");
                    userType62.StaticInitializer = new StaticInitializer(StaticInitializer_62_MainWindow);
                    userType62.SetIsLocalType();
                    xamlTypeInstance = userType62;
                    break;
                    
                case 63:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 64: // QuadeLia.Views.MainViewModel
                    XamlUserType userType64 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType64.StaticInitializer = new StaticInitializer(StaticInitializer_64_MainViewModel);
                    userType64.SetIsLocalType();
                    userType64.SetIsReturnTypeStub();
                    xamlTypeInstance = userType64;
                    break;
                    
                case 65: // Microsoft.UI.Xaml.Controls.ProgressRing
                    XamlUserType userType65 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType65.Activator = new Activator(Activate_65_ProgressRing);
                    userType65.AddMemberName("IsActive");
                    userType65.AddMemberName("IsIndeterminate");
                    userType65.AddMemberName("Maximum");
                    userType65.AddMemberName("Minimum");
                    userType65.AddMemberName("TemplateSettings");
                    userType65.AddMemberName("Value");
                    userType65.StaticInitializer = new StaticInitializer(StaticInitializer_65_ProgressRing);
                    xamlTypeInstance = userType65;
                    break;
                    
                case 66: // Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings
                    XamlUserType userType66 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType66.StaticInitializer = new StaticInitializer(StaticInitializer_66_ProgressRingTemplateSettings);
                    userType66.SetIsReturnTypeStub();
                    xamlTypeInstance = userType66;
                    break;
                    
                case 67: // QuadeLia.Views.AccountSettingsView
                    XamlUserType userType67 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType67.Activator = new Activator(Activate_67_AccountSettingsView);
                    userType67.AddMemberName("CurrentGuestAuthMode");
                    userType67.AddMemberName("UseOnboardingAuthLayout");
                    userType67.StaticInitializer = new StaticInitializer(StaticInitializer_67_AccountSettingsView);
                    userType67.SetIsLocalType();
                    xamlTypeInstance = userType67;
                    break;
                    
                case 68: // QuadeLia.Views.AccountSettingsView/GuestAuthMode
                    XamlUserType userType68 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Enum"));
                    userType68.AddEnumValue("SignIn", QuadeLia.Views.AccountSettingsView.GuestAuthMode.SignIn);
                    userType68.AddEnumValue("SignUp", QuadeLia.Views.AccountSettingsView.GuestAuthMode.SignUp);
                    userType68.StaticInitializer = new StaticInitializer(StaticInitializer_68_GuestAuthMode);
                    userType68.SetIsLocalType();
                    xamlTypeInstance = userType68;
                    break;
                    
                case 69: // QuadeLia.Views.AccountSettingsView/UpgradeMessageView
                    XamlUserType userType69 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType69.Activator = new Activator(Activate_69_UpgradeMessageView);
                    userType69.StaticInitializer = new StaticInitializer(StaticInitializer_69_UpgradeMessageView);
                    userType69.SetIsLocalType();
                    xamlTypeInstance = userType69;
                    break;
                    
                case 70: // QuadeLia.Converters.PriceFormatterConverter
                    XamlUserType userType70 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType70.Activator = new Activator(Activate_70_PriceFormatterConverter);
                    userType70.StaticInitializer = new StaticInitializer(StaticInitializer_70_PriceFormatterConverter);
                    userType70.SetIsLocalType();
                    xamlTypeInstance = userType70;
                    break;
                    
                case 71: // QuadeLia.Views.Controls.PostConsultationBookingView
                    XamlUserType userType71 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType71.Activator = new Activator(Activate_71_PostConsultationBookingView);
                    userType71.AddMemberName("ViewModel");
                    userType71.StaticInitializer = new StaticInitializer(StaticInitializer_71_PostConsultationBookingView);
                    userType71.SetIsLocalType();
                    xamlTypeInstance = userType71;
                    break;
                    
                case 72: // QuadeLia.Views.Controls.PostConsultationBookingViewModel
                    XamlUserType userType72 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType72.StaticInitializer = new StaticInitializer(StaticInitializer_72_PostConsultationBookingViewModel);
                    userType72.SetIsLocalType();
                    userType72.SetIsReturnTypeStub();
                    xamlTypeInstance = userType72;
                    break;
                    
                case 73: // QuadeLia.Converters.StringNullOrEmptyToVisibilityConverter
                    XamlUserType userType73 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType73.Activator = new Activator(Activate_73_StringNullOrEmptyToVisibilityConverter);
                    userType73.AddMemberName("Invert");
                    userType73.StaticInitializer = new StaticInitializer(StaticInitializer_73_StringNullOrEmptyToVisibilityConverter);
                    userType73.SetIsLocalType();
                    xamlTypeInstance = userType73;
                    break;
                    
                case 74: // QuadeLia.Views.DetailRow
                    XamlUserType userType74 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType74.Activator = new Activator(Activate_74_DetailRow);
                    userType74.AddMemberName("Title");
                    userType74.AddMemberName("Value");
                    userType74.StaticInitializer = new StaticInitializer(StaticInitializer_74_DetailRow);
                    userType74.SetIsLocalType();
                    xamlTypeInstance = userType74;
                    break;
                    
                case 75: // Microsoft.UI.Xaml.Controls.ProgressBar
                    XamlUserType userType75 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                    userType75.Activator = new Activator(Activate_75_ProgressBar);
                    userType75.AddMemberName("IsIndeterminate");
                    userType75.AddMemberName("ShowError");
                    userType75.AddMemberName("ShowPaused");
                    userType75.AddMemberName("TemplateSettings");
                    userType75.StaticInitializer = new StaticInitializer(StaticInitializer_75_ProgressBar);
                    xamlTypeInstance = userType75;
                    break;
                    
                case 76:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 77: // Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings
                    XamlUserType userType77 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType77.StaticInitializer = new StaticInitializer(StaticInitializer_77_ProgressBarTemplateSettings);
                    userType77.SetIsReturnTypeStub();
                    xamlTypeInstance = userType77;
                    break;
                    
                case 78: // QuadeLia.Views.Controls.CloudView
                    XamlUserType userType78 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType78.Activator = new Activator(Activate_78_CloudView);
                    userType78.AddMemberName("CloudType");
                    userType78.AddMemberName("CloudSize");
                    userType78.AddMemberName("CloudLayer");
                    userType78.StaticInitializer = new StaticInitializer(StaticInitializer_78_CloudView);
                    userType78.SetIsLocalType();
                    xamlTypeInstance = userType78;
                    break;
                    
                case 79: // QuadeLia.Views.Controls.CloudView/CloudVisualType
                    XamlUserType userType79 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Enum"));
                    userType79.AddEnumValue("Cumulus", QuadeLia.Views.Controls.CloudView.CloudVisualType.Cumulus);
                    userType79.AddEnumValue("Story", QuadeLia.Views.Controls.CloudView.CloudVisualType.Story);
                    userType79.AddEnumValue("Cirrus", QuadeLia.Views.Controls.CloudView.CloudVisualType.Cirrus);
                    userType79.AddEnumValue("Thunder", QuadeLia.Views.Controls.CloudView.CloudVisualType.Thunder);
                    userType79.StaticInitializer = new StaticInitializer(StaticInitializer_79_CloudVisualType);
                    userType79.SetIsLocalType();
                    xamlTypeInstance = userType79;
                    break;
                    
                case 80: // QuadeLia.Views.DownloadErrorView
                    XamlUserType userType80 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType80.Activator = new Activator(Activate_80_DownloadErrorView);
                    userType80.StaticInitializer = new StaticInitializer(StaticInitializer_80_DownloadErrorView);
                    userType80.SetIsLocalType();
                    xamlTypeInstance = userType80;
                    break;
                    
                case 81: // QuadeLia.Views.DownloadSuccessView
                    XamlUserType userType81 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType81.Activator = new Activator(Activate_81_DownloadSuccessView);
                    userType81.StaticInitializer = new StaticInitializer(StaticInitializer_81_DownloadSuccessView);
                    userType81.SetIsLocalType();
                    xamlTypeInstance = userType81;
                    break;
                    
                case 82: // QuadeLia.Views.DownloadProgressView
                    XamlUserType userType82 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType82.Activator = new Activator(Activate_82_DownloadProgressView);
                    userType82.StaticInitializer = new StaticInitializer(StaticInitializer_82_DownloadProgressView);
                    userType82.SetIsLocalType();
                    xamlTypeInstance = userType82;
                    break;
                    
                case 83: // QuadeLia.Views.ContentUpdatePopup
                    XamlUserType userType83 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType83.Activator = new Activator(Activate_83_ContentUpdatePopup);
                    userType83.StaticInitializer = new StaticInitializer(StaticInitializer_83_ContentUpdatePopup);
                    userType83.SetIsLocalType();
                    xamlTypeInstance = userType83;
                    break;
                    
                case 84: // QuadeLia.Views.Controls.DifficultyProgressBarMulti
                    XamlUserType userType84 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType84.Activator = new Activator(Activate_84_DifficultyProgressBarMulti);
                    userType84.AddMemberName("TotalQuestionsAnswered");
                    userType84.AddMemberName("EasyCorrect");
                    userType84.AddMemberName("EasyIncorrect");
                    userType84.AddMemberName("ModerateCorrect");
                    userType84.AddMemberName("ModerateIncorrect");
                    userType84.AddMemberName("HardCorrect");
                    userType84.AddMemberName("HardIncorrect");
                    userType84.AddMemberName("VeryHardCorrect");
                    userType84.AddMemberName("VeryHardIncorrect");
                    userType84.AddMemberName("EasyCorrectHeight");
                    userType84.AddMemberName("EasyIncorrectHeight");
                    userType84.AddMemberName("EasyGreenBarCornerRadius");
                    userType84.AddMemberName("EasyRedBarCornerRadius");
                    userType84.AddMemberName("EasyCorrectVisibility");
                    userType84.AddMemberName("EasyIncorrectVisibility");
                    userType84.AddMemberName("ModerateCorrectHeight");
                    userType84.AddMemberName("ModerateIncorrectHeight");
                    userType84.AddMemberName("ModerateGreenBarCornerRadius");
                    userType84.AddMemberName("ModerateRedBarCornerRadius");
                    userType84.AddMemberName("ModerateCorrectVisibility");
                    userType84.AddMemberName("ModerateIncorrectVisibility");
                    userType84.AddMemberName("HardCorrectHeight");
                    userType84.AddMemberName("HardIncorrectHeight");
                    userType84.AddMemberName("HardGreenBarCornerRadius");
                    userType84.AddMemberName("HardRedBarCornerRadius");
                    userType84.AddMemberName("HardCorrectVisibility");
                    userType84.AddMemberName("HardIncorrectVisibility");
                    userType84.AddMemberName("VeryHardCorrectHeight");
                    userType84.AddMemberName("VeryHardIncorrectHeight");
                    userType84.AddMemberName("VeryHardGreenBarCornerRadius");
                    userType84.AddMemberName("VeryHardRedBarCornerRadius");
                    userType84.AddMemberName("VeryHardCorrectVisibility");
                    userType84.AddMemberName("VeryHardIncorrectVisibility");
                    userType84.StaticInitializer = new StaticInitializer(StaticInitializer_84_DifficultyProgressBarMulti);
                    userType84.SetIsLocalType();
                    xamlTypeInstance = userType84;
                    break;
                    
                case 85: // Microsoft.UI.Xaml.CornerRadius
                    XamlUserType userType85 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.ValueType"));
                    userType85.StaticInitializer = new StaticInitializer(StaticInitializer_85_CornerRadius);
                    userType85.SetIsReturnTypeStub();
                    xamlTypeInstance = userType85;
                    break;
                    
                case 86:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 87: // QuadeLia.Views.Controls.DifficultyProgressBarSingle
                    XamlUserType userType87 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType87.Activator = new Activator(Activate_87_DifficultyProgressBarSingle);
                    userType87.AddMemberName("TotalQuestions");
                    userType87.AddMemberName("CorrectQuestions");
                    userType87.AddMemberName("IncorrectQuestions");
                    userType87.AddMemberName("DifficultyTitle");
                    userType87.AddMemberName("CorrectHeight");
                    userType87.AddMemberName("IncorrectHeight");
                    userType87.AddMemberName("GreenBarCornerRadius");
                    userType87.AddMemberName("RedBarCornerRadius");
                    userType87.AddMemberName("CorrectVisibility");
                    userType87.AddMemberName("IncorrectVisibility");
                    userType87.StaticInitializer = new StaticInitializer(StaticInitializer_87_DifficultyProgressBarSingle);
                    userType87.SetIsLocalType();
                    xamlTypeInstance = userType87;
                    break;
                    
                case 88: // QuadeLia.Views.Controls.LinearProgressBar
                    XamlUserType userType88 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType88.Activator = new Activator(Activate_88_LinearProgressBar);
                    userType88.AddMemberName("Value");
                    userType88.AddMemberName("TrackColor");
                    userType88.AddMemberName("ProgressColor");
                    userType88.AddMemberName("CornerRadius");
                    userType88.StaticInitializer = new StaticInitializer(StaticInitializer_88_LinearProgressBar);
                    userType88.SetIsLocalType();
                    xamlTypeInstance = userType88;
                    break;
                    
                case 89:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 90: // QuadeLia.Views.Controls.VerticalProgressBar
                    XamlUserType userType90 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType90.Activator = new Activator(Activate_90_VerticalProgressBar);
                    userType90.AddMemberName("CorrectQuestions");
                    userType90.AddMemberName("IncorrectQuestions");
                    userType90.AddMemberName("TotalQuestionsAnswered");
                    userType90.AddMemberName("DifficultyLabel");
                    userType90.AddMemberName("TrackColor");
                    userType90.AddMemberName("CorrectColor");
                    userType90.AddMemberName("IncorrectColor");
                    userType90.AddMemberName("TotalProgress");
                    userType90.AddMemberName("IncorrectProgress");
                    userType90.AddMemberName("CorrectProgress");
                    userType90.AddMemberName("HasQuestions");
                    userType90.StaticInitializer = new StaticInitializer(StaticInitializer_90_VerticalProgressBar);
                    userType90.SetIsLocalType();
                    xamlTypeInstance = userType90;
                    break;
                    
                case 91: // QuadeLia.Views.Controls.MultiDifficultyProgressBarStack
                    XamlUserType userType91 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType91.Activator = new Activator(Activate_91_MultiDifficultyProgressBarStack);
                    userType91.AddMemberName("EasyQuestionsCorrect");
                    userType91.AddMemberName("EasyQuestionsIncorrect");
                    userType91.AddMemberName("ModerateQuestionsCorrect");
                    userType91.AddMemberName("ModerateQuestionsIncorrect");
                    userType91.AddMemberName("HardQuestionsCorrect");
                    userType91.AddMemberName("HardQuestionsIncorrect");
                    userType91.AddMemberName("VeryHardQuestionsCorrect");
                    userType91.AddMemberName("VeryHardQuestionsIncorrect");
                    userType91.AddMemberName("TotalQuestionsAnswered");
                    userType91.AddMemberName("TotalCorrectQuestions");
                    userType91.AddMemberName("TotalIncorrectQuestions");
                    userType91.AddMemberName("OverallAccuracy");
                    userType91.StaticInitializer = new StaticInitializer(StaticInitializer_91_MultiDifficultyProgressBarStack);
                    userType91.SetIsLocalType();
                    xamlTypeInstance = userType91;
                    break;
                    
                case 92: // QuadeLia.Views.Controls.NavigationBar
                    XamlUserType userType92 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType92.Activator = new Activator(Activate_92_NavigationBar);
                    userType92.AddMemberName("Title");
                    userType92.AddMemberName("IsLeftButtonVisible");
                    userType92.AddMemberName("LeftButtonText");
                    userType92.AddMemberName("LeftButtonCommand");
                    userType92.AddMemberName("IsRightButtonVisible");
                    userType92.AddMemberName("RightButtonText");
                    userType92.AddMemberName("RightButtonCommand");
                    userType92.StaticInitializer = new StaticInitializer(StaticInitializer_92_NavigationBar);
                    userType92.SetIsLocalType();
                    xamlTypeInstance = userType92;
                    break;
                    
                case 93: // QuadeLia.Views.Controls.SimulatorFullScreenButton
                    XamlUserType userType93 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType93.Activator = new Activator(Activate_93_SimulatorFullScreenButton);
                    userType93.StaticInitializer = new StaticInitializer(StaticInitializer_93_SimulatorFullScreenButton);
                    userType93.SetIsLocalType();
                    xamlTypeInstance = userType93;
                    break;
                    
                case 94: // QuadeLia.Views.Controls.SingleDifficultyProgressBar
                    XamlUserType userType94 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType94.Activator = new Activator(Activate_94_SingleDifficultyProgressBar);
                    userType94.AddMemberName("CorrectQuestions");
                    userType94.AddMemberName("IncorrectQuestions");
                    userType94.AddMemberName("TotalQuestions");
                    userType94.AddMemberName("DifficultyTitle");
                    userType94.AddMemberName("TotalAnswered");
                    userType94.AddMemberName("Accuracy");
                    userType94.AddMemberName("UnansweredQuestions");
                    userType94.AddMemberName("HasAnsweredQuestions");
                    userType94.StaticInitializer = new StaticInitializer(StaticInitializer_94_SingleDifficultyProgressBar);
                    userType94.SetIsLocalType();
                    xamlTypeInstance = userType94;
                    break;
                    
                case 95: // QuadeLia.Views.Controls.SplitDividerGrip
                    XamlUserType userType95 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType95.Activator = new Activator(Activate_95_SplitDividerGrip);
                    userType95.StaticInitializer = new StaticInitializer(StaticInitializer_95_SplitDividerGrip);
                    userType95.SetIsLocalType();
                    xamlTypeInstance = userType95;
                    break;
                    
                case 96: // QuadeLia.Views.Controls.TestCompletionAnimationView
                    XamlUserType userType96 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType96.Activator = new Activator(Activate_96_TestCompletionAnimationView);
                    userType96.StaticInitializer = new StaticInitializer(StaticInitializer_96_TestCompletionAnimationView);
                    userType96.SetIsLocalType();
                    xamlTypeInstance = userType96;
                    break;
                    
                case 97: // QuadeLia.Views.Controls.TestingDatabasePopup
                    XamlUserType userType97 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType97.Activator = new Activator(Activate_97_TestingDatabasePopup);
                    userType97.StaticInitializer = new StaticInitializer(StaticInitializer_97_TestingDatabasePopup);
                    userType97.SetIsLocalType();
                    xamlTypeInstance = userType97;
                    break;
                    
                case 98: // Microsoft.UI.Xaml.Thickness
                    XamlUserType userType98 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.ValueType"));
                    userType98.StaticInitializer = new StaticInitializer(StaticInitializer_98_Thickness);
                    userType98.AddMemberName("Left");
                    userType98.AddMemberName("Top");
                    userType98.AddMemberName("Right");
                    userType98.AddMemberName("Bottom");
                    xamlTypeInstance = userType98;
                    break;
                    
                case 99:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 100: // DynamicWrapPanel
                    XamlUserType userType100 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                    userType100.Activator = new Activator(Activate_100_DynamicWrapPanel);
                    userType100.AddMemberName("Orientation");
                    userType100.AddMemberName("MaximumRowsOrColumns");
                    userType100.AddMemberName("RowSpacing");
                    userType100.AddMemberName("ItemWidth");
                    userType100.StaticInitializer = new StaticInitializer(StaticInitializer_100_DynamicWrapPanel);
                    userType100.SetIsLocalType();
                    xamlTypeInstance = userType100;
                    break;
                    
                case 101:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 102:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 103: // QuadeLia.Views.Dialogs.ReportSheetDialog
                    XamlUserType userType103 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    userType103.StaticInitializer = new StaticInitializer(StaticInitializer_103_ReportSheetDialog);
                    userType103.SetIsLocalType();
                    xamlTypeInstance = userType103;
                    break;
                    
                case 104:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 105:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 106: // QuadeLia.Views.Controls.FlashcardAddEditView
                    XamlUserType userType106 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType106.Activator = new Activator(Activate_106_FlashcardAddEditView);
                    userType106.StaticInitializer = new StaticInitializer(StaticInitializer_106_FlashcardAddEditView);
                    userType106.SetIsLocalType();
                    xamlTypeInstance = userType106;
                    break;
                    
                case 107: // QuadeLia.Views.Controls.FlashcardListView
                    XamlUserType userType107 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType107.Activator = new Activator(Activate_107_FlashcardListView);
                    userType107.StaticInitializer = new StaticInitializer(StaticInitializer_107_FlashcardListView);
                    userType107.SetIsLocalType();
                    xamlTypeInstance = userType107;
                    break;
                    
                case 108: // QuadeLia.Converters.ScaleByBaselineConverter
                    XamlUserType userType108 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType108.Activator = new Activator(Activate_108_ScaleByBaselineConverter);
                    userType108.StaticInitializer = new StaticInitializer(StaticInitializer_108_ScaleByBaselineConverter);
                    userType108.SetIsLocalType();
                    xamlTypeInstance = userType108;
                    break;
                    
                case 109: // Microsoft.UI.Xaml.Media.RadialGradientBrush
                    XamlUserType userType109 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Media.XamlCompositionBrushBase"));
                    userType109.SetContentPropertyName("Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientStops");
                    userType109.Activator = new Activator(Activate_109_RadialGradientBrush);
                    userType109.AddMemberName("GradientStops");
                    userType109.AddMemberName("Center");
                    userType109.AddMemberName("GradientOrigin");
                    userType109.AddMemberName("InterpolationSpace");
                    userType109.AddMemberName("MappingMode");
                    userType109.AddMemberName("RadiusX");
                    userType109.AddMemberName("RadiusY");
                    userType109.AddMemberName("SpreadMethod");
                    userType109.StaticInitializer = new StaticInitializer(StaticInitializer_109_RadialGradientBrush);
                    xamlTypeInstance = userType109;
                    break;
                    
                case 110:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 111: // Windows.Foundation.Collections.IObservableVector`1<Microsoft.UI.Xaml.Media.GradientStop>
                    XamlUserType userType111 = new XamlUserType(this, typeName, realType, null);
                    userType111.StaticInitializer = new StaticInitializer(StaticInitializer_111_IObservableVector);
                    userType111.CollectionAdd = new AddToCollection(VectorAdd_111_IObservableVector);
                    userType111.SetIsReturnTypeStub();
                    xamlTypeInstance = userType111;
                    break;
                    
                case 112:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 113:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 114: // Microsoft.UI.Composition.CompositionColorSpace
                    XamlUserType userType114 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Enum"));
                    userType114.AddEnumValue("Auto", global::Microsoft.UI.Composition.CompositionColorSpace.Auto);
                    userType114.AddEnumValue("Hsl", global::Microsoft.UI.Composition.CompositionColorSpace.Hsl);
                    userType114.AddEnumValue("Rgb", global::Microsoft.UI.Composition.CompositionColorSpace.Rgb);
                    userType114.AddEnumValue("HslLinear", global::Microsoft.UI.Composition.CompositionColorSpace.HslLinear);
                    userType114.AddEnumValue("RgbLinear", global::Microsoft.UI.Composition.CompositionColorSpace.RgbLinear);
                    userType114.StaticInitializer = new StaticInitializer(StaticInitializer_114_CompositionColorSpace);
                    xamlTypeInstance = userType114;
                    break;
                    
                case 115:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 116:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 117: // QuadeLia.Views.Controls.FlashcardSelectionCellView
                    XamlUserType userType117 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType117.Activator = new Activator(Activate_117_FlashcardSelectionCellView);
                    userType117.AddMemberName("FlashcardCellOption");
                    userType117.StaticInitializer = new StaticInitializer(StaticInitializer_117_FlashcardSelectionCellView);
                    userType117.SetIsLocalType();
                    xamlTypeInstance = userType117;
                    break;
                    
                case 118: // QuadeLia.Views.Controls.FlashcardSelectionCellView/FlashcardCellOption
                    XamlUserType userType118 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType118.StaticInitializer = new StaticInitializer(StaticInitializer_118_FlashcardCellOption);
                    userType118.SetIsLocalType();
                    userType118.SetIsReturnTypeStub();
                    xamlTypeInstance = userType118;
                    break;
                    
                case 119: // QuadeLia.Views.OnboardingAccountPromptView
                    XamlUserType userType119 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType119.Activator = new Activator(Activate_119_OnboardingAccountPromptView);
                    userType119.AddMemberName("IsAuthenticationGateMode");
                    userType119.StaticInitializer = new StaticInitializer(StaticInitializer_119_OnboardingAccountPromptView);
                    userType119.SetIsLocalType();
                    xamlTypeInstance = userType119;
                    break;
                    
                case 120: // QuadeLia.Views.OnboardingFeatureTourView
                    XamlUserType userType120 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType120.Activator = new Activator(Activate_120_OnboardingFeatureTourView);
                    userType120.StaticInitializer = new StaticInitializer(StaticInitializer_120_OnboardingFeatureTourView);
                    userType120.SetIsLocalType();
                    xamlTypeInstance = userType120;
                    break;
                    
                case 121: // QuadeLia.Views.OnboardingMenuTooltipView
                    XamlUserType userType121 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType121.Activator = new Activator(Activate_121_OnboardingMenuTooltipView);
                    userType121.StaticInitializer = new StaticInitializer(StaticInitializer_121_OnboardingMenuTooltipView);
                    userType121.SetIsLocalType();
                    xamlTypeInstance = userType121;
                    break;
                    
                case 122: // Microsoft.UI.Xaml.Controls.WebView2
                    XamlUserType userType122 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                    userType122.Activator = new Activator(Activate_122_WebView2);
                    userType122.AddMemberName("CanGoBack");
                    userType122.AddMemberName("CanGoForward");
                    userType122.AddMemberName("CoreWebView2");
                    userType122.AddMemberName("DefaultBackgroundColor");
                    userType122.AddMemberName("Source");
                    userType122.StaticInitializer = new StaticInitializer(StaticInitializer_122_WebView2);
                    xamlTypeInstance = userType122;
                    break;
                    
                case 123:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 124: // Microsoft.Web.WebView2.Core.CoreWebView2
                    XamlUserType userType124 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType124.StaticInitializer = new StaticInitializer(StaticInitializer_124_CoreWebView2);
                    userType124.SetIsReturnTypeStub();
                    xamlTypeInstance = userType124;
                    break;
                    
                case 125: // Windows.UI.Color
                    XamlUserType userType125 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.ValueType"));
                    userType125.StaticInitializer = new StaticInitializer(StaticInitializer_125_Color);
                    userType125.SetIsReturnTypeStub();
                    xamlTypeInstance = userType125;
                    break;
                    
                case 126: // System.Uri
                    XamlUserType userType126 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType126.StaticInitializer = new StaticInitializer(StaticInitializer_126_Uri);
                    userType126.SetIsReturnTypeStub();
                    xamlTypeInstance = userType126;
                    break;
                    
                case 127: // QuadeLia.Views.OnboardingUserAgreementView
                    XamlUserType userType127 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType127.Activator = new Activator(Activate_127_OnboardingUserAgreementView);
                    userType127.AddMemberName("IsReadOnly");
                    userType127.AddMemberName("InitialTab");
                    userType127.StaticInitializer = new StaticInitializer(StaticInitializer_127_OnboardingUserAgreementView);
                    userType127.SetIsLocalType();
                    xamlTypeInstance = userType127;
                    break;
                    
                case 128: // QuadeLia.Views.OnboardingWelcomeView
                    XamlUserType userType128 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType128.Activator = new Activator(Activate_128_OnboardingWelcomeView);
                    userType128.StaticInitializer = new StaticInitializer(StaticInitializer_128_OnboardingWelcomeView);
                    userType128.SetIsLocalType();
                    xamlTypeInstance = userType128;
                    break;
                    
                case 129: // QuadeLia.Views.AnswerCellControl
                    XamlUserType userType129 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType129.Activator = new Activator(Activate_129_AnswerCellControl);
                    userType129.AddMemberName("AnswerText");
                    userType129.AddMemberName("State");
                    userType129.AddMemberName("AnswerData");
                    userType129.AddMemberName("IsCorrect");
                    userType129.StaticInitializer = new StaticInitializer(StaticInitializer_129_AnswerCellControl);
                    userType129.SetIsLocalType();
                    xamlTypeInstance = userType129;
                    break;
                    
                case 130: // QuadeLia.Views.AnswerUIVisualState
                    XamlUserType userType130 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Enum"));
                    userType130.AddEnumValue("Normal", QuadeLia.Views.AnswerUIVisualState.Normal);
                    userType130.AddEnumValue("Correct", QuadeLia.Views.AnswerUIVisualState.Correct);
                    userType130.AddEnumValue("Incorrect", QuadeLia.Views.AnswerUIVisualState.Incorrect);
                    userType130.StaticInitializer = new StaticInitializer(StaticInitializer_130_AnswerUIVisualState);
                    userType130.SetIsLocalType();
                    xamlTypeInstance = userType130;
                    break;
                    
                case 131: // QuadeLia.Views.Controls.ReviewQuestionAnswer`1
                    XamlUserType userType131 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType131.StaticInitializer = new StaticInitializer(StaticInitializer_131_ReviewQuestionAnswer);
                    userType131.SetIsLocalType();
                    userType131.SetIsReturnTypeStub();
                    xamlTypeInstance = userType131;
                    break;
                    
                case 132: // QuadeLia.Views.LessonReviewExplanationView
                    XamlUserType userType132 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType132.Activator = new Activator(Activate_132_LessonReviewExplanationView);
                    userType132.StaticInitializer = new StaticInitializer(StaticInitializer_132_LessonReviewExplanationView);
                    userType132.SetIsLocalType();
                    xamlTypeInstance = userType132;
                    break;
                    
                case 133: // QuadeLia.Views.LessonReviewFinishedView
                    XamlUserType userType133 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType133.Activator = new Activator(Activate_133_LessonReviewFinishedView);
                    userType133.StaticInitializer = new StaticInitializer(StaticInitializer_133_LessonReviewFinishedView);
                    userType133.SetIsLocalType();
                    xamlTypeInstance = userType133;
                    break;
                    
                case 134: // QuadeLia.Views.LessonReviewView
                    XamlUserType userType134 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType134.Activator = new Activator(Activate_134_LessonReviewView);
                    userType134.AddMemberName("ViewModel");
                    userType134.StaticInitializer = new StaticInitializer(StaticInitializer_134_LessonReviewView);
                    userType134.SetIsLocalType();
                    xamlTypeInstance = userType134;
                    break;
                    
                case 135: // QuadeLia.Views.LessonReviewViewModel
                    XamlUserType userType135 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType135.StaticInitializer = new StaticInitializer(StaticInitializer_135_LessonReviewViewModel);
                    userType135.SetIsLocalType();
                    userType135.SetIsReturnTypeStub();
                    xamlTypeInstance = userType135;
                    break;
                    
                case 136: // QuadeLia.Views.Controls.SyllabusCellView
                    XamlUserType userType136 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType136.Activator = new Activator(Activate_136_SyllabusCellView);
                    userType136.AddMemberName("SyllabusCellOption");
                    userType136.StaticInitializer = new StaticInitializer(StaticInitializer_136_SyllabusCellView);
                    userType136.SetIsLocalType();
                    xamlTypeInstance = userType136;
                    break;
                    
                case 137: // QuadeLia.Views.Controls.SyllabusCellView/SyllabusCellOption
                    XamlUserType userType137 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType137.StaticInitializer = new StaticInitializer(StaticInitializer_137_SyllabusCellOption);
                    userType137.SetIsLocalType();
                    userType137.SetIsReturnTypeStub();
                    xamlTypeInstance = userType137;
                    break;
                    
                case 138: // QuadeLia.Views.FullASTB.FullASTBInstructionView
                    XamlUserType userType138 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType138.Activator = new Activator(Activate_138_FullASTBInstructionView);
                    userType138.StaticInitializer = new StaticInitializer(StaticInitializer_138_FullASTBInstructionView);
                    userType138.SetIsLocalType();
                    xamlTypeInstance = userType138;
                    break;
                    
                case 139: // QuadeLia.Views.FullASTB.FullAstbScopeDialog
                    XamlUserType userType139 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    userType139.Activator = new Activator(Activate_139_FullAstbScopeDialog);
                    userType139.AddMemberName("SelectedPresetKey");
                    userType139.StaticInitializer = new StaticInitializer(StaticInitializer_139_FullAstbScopeDialog);
                    userType139.SetIsLocalType();
                    xamlTypeInstance = userType139;
                    break;
                    
                case 140: // QuadeLia.Views.FullASTB.FullASTBTransitionView
                    XamlUserType userType140 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType140.Activator = new Activator(Activate_140_FullASTBTransitionView);
                    userType140.StaticInitializer = new StaticInitializer(StaticInitializer_140_FullASTBTransitionView);
                    userType140.SetIsLocalType();
                    xamlTypeInstance = userType140;
                    break;
                    
                case 141: // ACTSimulatorView
                    XamlUserType userType141 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType141.StaticInitializer = new StaticInitializer(StaticInitializer_141_ACTSimulatorView);
                    userType141.SetIsLocalType();
                    xamlTypeInstance = userType141;
                    break;
                    
                case 142: // ACTBreakView
                    XamlUserType userType142 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType142.StaticInitializer = new StaticInitializer(StaticInitializer_142_ACTBreakView);
                    userType142.SetIsLocalType();
                    xamlTypeInstance = userType142;
                    break;
                    
                case 143: // ACTGameView
                    XamlUserType userType143 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType143.StaticInitializer = new StaticInitializer(StaticInitializer_143_ACTGameView);
                    userType143.SetIsLocalType();
                    xamlTypeInstance = userType143;
                    break;
                    
                case 144: // ACTInstructionsView
                    XamlUserType userType144 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType144.StaticInitializer = new StaticInitializer(StaticInitializer_144_ACTInstructionsView);
                    userType144.SetIsLocalType();
                    xamlTypeInstance = userType144;
                    break;
                    
                case 145: // ACTMenuScene
                    XamlUserType userType145 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType145.StaticInitializer = new StaticInitializer(StaticInitializer_145_ACTMenuScene);
                    userType145.SetIsLocalType();
                    xamlTypeInstance = userType145;
                    break;
                    
                case 146: // ACTResultView
                    XamlUserType userType146 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType146.StaticInitializer = new StaticInitializer(StaticInitializer_146_ACTResultView);
                    userType146.SetIsLocalType();
                    xamlTypeInstance = userType146;
                    break;
                    
                case 147:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 148:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 149:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 150: // QuadeLia.Views.Tests.Controller.AxisRowControl
                    XamlUserType userType150 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType150.Activator = new Activator(Activate_150_AxisRowControl);
                    userType150.AddMemberName("Axis");
                    userType150.AddMemberName("ControllerManager");
                    userType150.StaticInitializer = new StaticInitializer(StaticInitializer_150_AxisRowControl);
                    userType150.SetIsLocalType();
                    xamlTypeInstance = userType150;
                    break;
                    
                case 151: // QuadeLia.Controllers.Models.ControllerAxis
                    XamlUserType userType151 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType151.Activator = new Activator(Activate_151_ControllerAxis);
                    userType151.AddMemberName("Id");
                    userType151.AddMemberName("Name");
                    userType151.AddMemberName("Index");
                    userType151.AddMemberName("Value");
                    userType151.AddMemberName("NormalizedValue");
                    userType151.AddMemberName("IsInverted");
                    userType151.AddMemberName("Sensitivity");
                    userType151.AddMemberName("MappedAction");
                    userType151.AddMemberName("IsTrigger");
                    userType151.AddMemberName("TriggerDeadzone");
                    userType151.StaticInitializer = new StaticInitializer(StaticInitializer_151_ControllerAxis);
                    userType151.SetIsLocalType();
                    xamlTypeInstance = userType151;
                    break;
                    
                case 152: // QuadeLia.ControllersManager
                    XamlUserType userType152 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType152.StaticInitializer = new StaticInitializer(StaticInitializer_152_ControllerManager);
                    userType152.SetIsLocalType();
                    userType152.SetIsReturnTypeStub();
                    xamlTypeInstance = userType152;
                    break;
                    
                case 153: // QuadeLia.Views.Tests.Controller.BluetoothStatusControl
                    XamlUserType userType153 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType153.Activator = new Activator(Activate_153_BluetoothStatusControl);
                    userType153.AddMemberName("BluetoothInfo");
                    userType153.StaticInitializer = new StaticInitializer(StaticInitializer_153_BluetoothStatusControl);
                    userType153.SetIsLocalType();
                    xamlTypeInstance = userType153;
                    break;
                    
                case 154: // BluetoothControllerInfo
                    XamlUserType userType154 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType154.StaticInitializer = new StaticInitializer(StaticInitializer_154_BluetoothControllerInfo);
                    userType154.SetIsReturnTypeStub();
                    userType154.SetIsLocalType();
                    xamlTypeInstance = userType154;
                    break;
                    
                case 155: // QuadeLia.Views.Tests.Controller.ButtonRowControl
                    XamlUserType userType155 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType155.Activator = new Activator(Activate_155_ButtonRowControl);
                    userType155.AddMemberName("Button");
                    userType155.AddMemberName("ControllerManager");
                    userType155.StaticInitializer = new StaticInitializer(StaticInitializer_155_ButtonRowControl);
                    userType155.SetIsLocalType();
                    xamlTypeInstance = userType155;
                    break;
                    
                case 156: // QuadeLia.Controllers.Models.ControllerButton
                    XamlUserType userType156 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType156.Activator = new Activator(Activate_156_ControllerButton);
                    userType156.AddMemberName("Id");
                    userType156.AddMemberName("Name");
                    userType156.AddMemberName("Index");
                    userType156.AddMemberName("Pressed");
                    userType156.AddMemberName("ButtonIndex");
                    userType156.AddMemberName("MappedAction");
                    userType156.StaticInitializer = new StaticInitializer(StaticInitializer_156_ControllerButton);
                    userType156.SetIsLocalType();
                    xamlTypeInstance = userType156;
                    break;
                    
                case 157: // QuadeLia.Views.Tests.Controller.ControllerCardControl
                    XamlUserType userType157 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType157.Activator = new Activator(Activate_157_ControllerCardControl);
                    userType157.AddMemberName("Controller");
                    userType157.AddMemberName("ControllerManager");
                    userType157.StaticInitializer = new StaticInitializer(StaticInitializer_157_ControllerCardControl);
                    userType157.SetIsLocalType();
                    xamlTypeInstance = userType157;
                    break;
                    
                case 158: // QuadeLia.Controllers.Models.ControllerInput
                    XamlUserType userType158 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType158.Activator = new Activator(Activate_158_ControllerInput);
                    userType158.AddMemberName("Id");
                    userType158.AddMemberName("GUID");
                    userType158.AddMemberName("Name");
                    userType158.AddMemberName("Index");
                    userType158.AddMemberName("JoystickId");
                    userType158.AddMemberName("IsGameController");
                    userType158.AddMemberName("VendorId");
                    userType158.AddMemberName("ProductId");
                    userType158.AddMemberName("Axes");
                    userType158.AddMemberName("Buttons");
                    userType158.AddMemberName("SDLGamepadHandle");
                    userType158.AddMemberName("SDLJoystickHandle");
                    userType158.AddMemberName("IsSimulated");
                    userType158.AddMemberName("IsConnected");
                    userType158.AddMemberName("BluetoothInfo");
                    userType158.AddMemberName("IsBluetoothController");
                    userType158.AddMemberName("ConnectionTypeDisplay");
                    userType158.AddMemberName("LeftStickX");
                    userType158.AddMemberName("LeftStickY");
                    userType158.AddMemberName("RightStickX");
                    userType158.AddMemberName("RightStickY");
                    userType158.AddMemberName("TriggerDeadzone");
                    userType158.AddMemberName("StickDeadzone");
                    userType158.StaticInitializer = new StaticInitializer(StaticInitializer_158_ControllerInput);
                    userType158.SetIsLocalType();
                    xamlTypeInstance = userType158;
                    break;
                    
                case 159: // QuadeLia.Converters.BoolToBackgroundConverter
                    XamlUserType userType159 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType159.Activator = new Activator(Activate_159_BoolToBackgroundConverter);
                    userType159.StaticInitializer = new StaticInitializer(StaticInitializer_159_BoolToBackgroundConverter);
                    userType159.SetIsLocalType();
                    xamlTypeInstance = userType159;
                    break;
                    
                case 160: // BoolToVisibilityConverter
                    XamlUserType userType160 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType160.Activator = new Activator(Activate_160_BoolToVisibilityConverter);
                    userType160.StaticInitializer = new StaticInitializer(StaticInitializer_160_BoolToVisibilityConverter);
                    userType160.SetIsLocalType();
                    xamlTypeInstance = userType160;
                    break;
                    
                case 161:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 162: // QuadeLia.Views.Tests.Controller.DLTMappingHelpSection
                    XamlUserType userType162 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType162.Activator = new Activator(Activate_162_DLTMappingHelpSection);
                    userType162.AddMemberName("Title");
                    userType162.AddMemberName("SectionContent");
                    userType162.AddMemberName("ImageSource");
                    userType162.AddMemberName("IsExpanded");
                    userType162.StaticInitializer = new StaticInitializer(StaticInitializer_162_DLTMappingHelpSection);
                    userType162.SetIsLocalType();
                    xamlTypeInstance = userType162;
                    break;
                    
                case 163: // QuadeLia.Views.Tests.Controller.ControllerMappingWindow
                    XamlUserType userType163 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                    userType163.AddMemberName("Profiles");
                    userType163.AddMemberName("Controllers");
                    userType163.AddMemberName("StandardProfiles");
                    userType163.AddMemberName("ProfilesMinHeight");
                    userType163.StaticInitializer = new StaticInitializer(StaticInitializer_163_ControllerMappingWindow);
                    userType163.SetIsLocalType();
                    xamlTypeInstance = userType163;
                    break;
                    
                case 164: // System.Collections.ObjectModel.ObservableCollection`1<QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel>
                    XamlUserType userType164 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel>"));
                    userType164.StaticInitializer = new StaticInitializer(StaticInitializer_164_ObservableCollection);
                    userType164.CollectionAdd = new AddToCollection(VectorAdd_164_ObservableCollection);
                    userType164.SetIsReturnTypeStub();
                    xamlTypeInstance = userType164;
                    break;
                    
                case 165: // System.Collections.ObjectModel.Collection`1
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"))
                    {
                        Activator = new Activator(Activate_165_Collection),
                        StaticInitializer = new StaticInitializer(StaticInitializer_165_Collection),
                        CollectionAdd = new AddToCollection(VectorAdd_165_Collection)
                    };
                    break;
                    
                case 166: // QuadeLia.Views.Tests.PBM.ControllerMapping.ControllerProfileViewModel
                    XamlUserType userType166 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType166.StaticInitializer = new StaticInitializer(StaticInitializer_166_ControllerProfileViewModel);
                    userType166.AddMemberName("Id");
                    userType166.AddMemberName("Name");
                    userType166.AddMemberName("ControllerSettings");
                    userType166.AddMemberName("AssociatedGUIDs");
                    userType166.AddMemberName("IsCompatible");
                    userType166.AddMemberName("IsSelected");
                    userType166.AddMemberName("IsActive");
                    userType166.AddMemberName("IsModified");
                    userType166.AddMemberName("IsIncomplete");
                    userType166.AddMemberName("DeviceCount");
                    userType166.AddMemberName("DeviceCountSuffix");
                    userType166.SetIsLocalType();
                    xamlTypeInstance = userType166;
                    break;
                    
                case 167: // System.Guid
                    XamlUserType userType167 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.ValueType"));
                    userType167.StaticInitializer = new StaticInitializer(StaticInitializer_167_Guid);
                    userType167.SetIsReturnTypeStub();
                    xamlTypeInstance = userType167;
                    break;
                    
                case 168: // System.Collections.ObjectModel.ObservableCollection`1<QuadeLia.Controllers.Models.ControllerInput>
                    XamlUserType userType168 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<QuadeLia.Controllers.Models.ControllerInput>"));
                    userType168.StaticInitializer = new StaticInitializer(StaticInitializer_168_ObservableCollection);
                    userType168.CollectionAdd = new AddToCollection(VectorAdd_168_ObservableCollection);
                    userType168.SetIsReturnTypeStub();
                    xamlTypeInstance = userType168;
                    break;
                    
                case 169: // System.Collections.ObjectModel.Collection`1
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"))
                    {
                        Activator = new Activator(Activate_169_Collection),
                        StaticInitializer = new StaticInitializer(StaticInitializer_169_Collection),
                        CollectionAdd = new AddToCollection(VectorAdd_169_Collection)
                    };
                    break;
                    
                case 170: // System.Nullable<System.Int32>
                    XamlUserType userType170 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.ValueType"));
                    userType170.SetBoxedType(GetXamlTypeByName("Int32"));
                    userType170.StaticInitializer = new StaticInitializer(StaticInitializer_170_Nullable);
                    userType170.BoxInstance = new BoxInstanceMethod(userType170.BoxType<int>);
                    userType170.SetIsReturnTypeStub();
                    xamlTypeInstance = userType170;
                    break;
                    
                case 171: // System.Collections.ObjectModel.ObservableCollection`1<QuadeLia.Controllers.Models.ControllerAxis>
                    XamlUserType userType171 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<QuadeLia.Controllers.Models.ControllerAxis>"));
                    userType171.StaticInitializer = new StaticInitializer(StaticInitializer_171_ObservableCollection);
                    userType171.CollectionAdd = new AddToCollection(VectorAdd_171_ObservableCollection);
                    userType171.SetIsReturnTypeStub();
                    xamlTypeInstance = userType171;
                    break;
                    
                case 172: // System.Collections.ObjectModel.Collection`1
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"))
                    {
                        Activator = new Activator(Activate_172_Collection),
                        StaticInitializer = new StaticInitializer(StaticInitializer_172_Collection),
                        CollectionAdd = new AddToCollection(VectorAdd_172_Collection)
                    };
                    break;
                    
                case 173:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 174: // QuadeLia.Controllers.Models.ControllerAction
                    XamlUserType userType174 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Enum"));
                    userType174.AddEnumValue("Unassigned", QuadeLia.Controllers.Models.ControllerAction.Unassigned);
                    userType174.AddEnumValue("MainPointerX", QuadeLia.Controllers.Models.ControllerAction.MainPointerX);
                    userType174.AddEnumValue("MainPointerY", QuadeLia.Controllers.Models.ControllerAction.MainPointerY);
                    userType174.AddEnumValue("MainPointerLeft", QuadeLia.Controllers.Models.ControllerAction.MainPointerLeft);
                    userType174.AddEnumValue("MainPointerRight", QuadeLia.Controllers.Models.ControllerAction.MainPointerRight);
                    userType174.AddEnumValue("MainPointerUp", QuadeLia.Controllers.Models.ControllerAction.MainPointerUp);
                    userType174.AddEnumValue("MainPointerDown", QuadeLia.Controllers.Models.ControllerAction.MainPointerDown);
                    userType174.AddEnumValue("VerticalPointer", QuadeLia.Controllers.Models.ControllerAction.VerticalPointer);
                    userType174.AddEnumValue("VerticalPointerUp", QuadeLia.Controllers.Models.ControllerAction.VerticalPointerUp);
                    userType174.AddEnumValue("VerticalPointerDown", QuadeLia.Controllers.Models.ControllerAction.VerticalPointerDown);
                    userType174.AddEnumValue("DLTLeftButton", QuadeLia.Controllers.Models.ControllerAction.DLTLeftButton);
                    userType174.AddEnumValue("DLTRightButton", QuadeLia.Controllers.Models.ControllerAction.DLTRightButton);
                    userType174.AddEnumValue("FuelControl", QuadeLia.Controllers.Models.ControllerAction.FuelControl);
                    userType174.AddEnumValue("FuelControlIncrease", QuadeLia.Controllers.Models.ControllerAction.FuelControlIncrease);
                    userType174.AddEnumValue("FuelControlDecrease", QuadeLia.Controllers.Models.ControllerAction.FuelControlDecrease);
                    userType174.AddEnumValue("PowerControl", QuadeLia.Controllers.Models.ControllerAction.PowerControl);
                    userType174.AddEnumValue("PowerControlIncrease", QuadeLia.Controllers.Models.ControllerAction.PowerControlIncrease);
                    userType174.AddEnumValue("PowerControlDecrease", QuadeLia.Controllers.Models.ControllerAction.PowerControlDecrease);
                    userType174.AddEnumValue("ClutchResetButton", QuadeLia.Controllers.Models.ControllerAction.ClutchResetButton);
                    userType174.AddEnumValue("DLTLeftAndClutchReset", QuadeLia.Controllers.Models.ControllerAction.DLTLeftAndClutchReset);
                    userType174.AddEnumValue("DLTRightAndClutchReset", QuadeLia.Controllers.Models.ControllerAction.DLTRightAndClutchReset);
                    userType174.StaticInitializer = new StaticInitializer(StaticInitializer_174_ControllerAction);
                    userType174.SetIsLocalType();
                    xamlTypeInstance = userType174;
                    break;
                    
                case 175: // System.Collections.ObjectModel.ObservableCollection`1<QuadeLia.Controllers.Models.ControllerButton>
                    XamlUserType userType175 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<QuadeLia.Controllers.Models.ControllerButton>"));
                    userType175.StaticInitializer = new StaticInitializer(StaticInitializer_175_ObservableCollection);
                    userType175.CollectionAdd = new AddToCollection(VectorAdd_175_ObservableCollection);
                    userType175.SetIsReturnTypeStub();
                    xamlTypeInstance = userType175;
                    break;
                    
                case 176: // System.Collections.ObjectModel.Collection`1
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"))
                    {
                        Activator = new Activator(Activate_176_Collection),
                        StaticInitializer = new StaticInitializer(StaticInitializer_176_Collection),
                        CollectionAdd = new AddToCollection(VectorAdd_176_Collection)
                    };
                    break;
                    
                case 177: // System.IntPtr
                    XamlUserType userType177 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.ValueType"));
                    userType177.StaticInitializer = new StaticInitializer(StaticInitializer_177_IntPtr);
                    userType177.SetIsReturnTypeStub();
                    xamlTypeInstance = userType177;
                    break;
                    
                case 178: // System.Collections.Generic.List`1<System.IntPtr>
                    XamlUserType userType178 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType178.StaticInitializer = new StaticInitializer(StaticInitializer_178_List);
                    userType178.CollectionAdd = new AddToCollection(VectorAdd_178_List);
                    userType178.SetIsReturnTypeStub();
                    xamlTypeInstance = userType178;
                    break;
                    
                case 179: // System.Collections.ObjectModel.ObservableCollection`1<QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile>
                    XamlUserType userType179 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile>"));
                    userType179.StaticInitializer = new StaticInitializer(StaticInitializer_179_ObservableCollection);
                    userType179.CollectionAdd = new AddToCollection(VectorAdd_179_ObservableCollection);
                    userType179.SetIsReturnTypeStub();
                    xamlTypeInstance = userType179;
                    break;
                    
                case 180: // System.Collections.ObjectModel.Collection`1
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"))
                    {
                        Activator = new Activator(Activate_180_Collection),
                        StaticInitializer = new StaticInitializer(StaticInitializer_180_Collection),
                        CollectionAdd = new AddToCollection(VectorAdd_180_Collection)
                    };
                    break;
                    
                case 181: // QuadeLia.Controllers.Models.DefaultControllerMappings.DefaultProfile
                    XamlUserType userType181 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType181.StaticInitializer = new StaticInitializer(StaticInitializer_181_DefaultProfile);
                    userType181.AddMemberName("Id");
                    userType181.AddMemberName("Name");
                    userType181.AddMemberName("RecognizedNames");
                    userType181.AddMemberName("Description");
                    userType181.SetIsLocalType();
                    xamlTypeInstance = userType181;
                    break;
                    
                case 182: // QuadeLia.Views.Tests.RC.DLT.DLTBreakView
                    XamlUserType userType182 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType182.StaticInitializer = new StaticInitializer(StaticInitializer_182_DLTBreakView);
                    userType182.SetIsLocalType();
                    xamlTypeInstance = userType182;
                    break;
                    
                case 183: // QuadeLia.Views.Tests.RC.DLT.MonoGameHost
                    XamlUserType userType183 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    userType183.Activator = new Activator(Activate_183_MonoGameHost);
                    userType183.AddMemberName("OnBackPressed");
                    userType183.AddMemberName("OnTestComplete");
                    userType183.AddMemberName("OnSessionComplete");
                    userType183.AddMemberName("OnUpdateScore");
                    userType183.AddMemberName("OnAudioStarted");
                    userType183.AddMemberName("OnEarSwitchAnnouncement");
                    userType183.AddMemberName("ControllerIntegration");
                    userType183.AddMemberName("CurrentSwitchCount");
                    userType183.AddMemberName("CurrentSwitchesToLeft");
                    userType183.AddMemberName("CurrentSwitchesToRight");
                    userType183.StaticInitializer = new StaticInitializer(StaticInitializer_183_MonoGameHost);
                    userType183.SetIsLocalType();
                    xamlTypeInstance = userType183;
                    break;
                    
                case 184:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 185: // System.Action`1
                    XamlUserType userType185 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.MulticastDelegate"));
                    userType185.StaticInitializer = new StaticInitializer(StaticInitializer_185_Action);
                    userType185.SetIsReturnTypeStub();
                    xamlTypeInstance = userType185;
                    break;
                    
                case 186: // System.MulticastDelegate
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Delegate")) { StaticInitializer = new StaticInitializer(StaticInitializer_186_MulticastDelegate) };
                    break;
                    
                case 187: // System.Delegate
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object")) { StaticInitializer = new StaticInitializer(StaticInitializer_187_Delegate) };
                    break;
                    
                case 188: // System.Action`1
                    XamlUserType userType188 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.MulticastDelegate"));
                    userType188.StaticInitializer = new StaticInitializer(StaticInitializer_188_Action);
                    userType188.SetIsReturnTypeStub();
                    xamlTypeInstance = userType188;
                    break;
                    
                case 189: // System.Action`1
                    XamlUserType userType189 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.MulticastDelegate"));
                    userType189.StaticInitializer = new StaticInitializer(StaticInitializer_189_Action);
                    userType189.SetIsReturnTypeStub();
                    xamlTypeInstance = userType189;
                    break;
                    
                case 190: // System.Action`1
                    XamlUserType userType190 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.MulticastDelegate"));
                    userType190.StaticInitializer = new StaticInitializer(StaticInitializer_190_Action);
                    userType190.SetIsReturnTypeStub();
                    xamlTypeInstance = userType190;
                    break;
                    
                case 191: // QuadeLia.Views.Tests.RC.DLT.DLTControllerIntegration
                    XamlUserType userType191 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType191.StaticInitializer = new StaticInitializer(StaticInitializer_191_DLTControllerIntegration);
                    userType191.SetIsLocalType();
                    userType191.SetIsReturnTypeStub();
                    xamlTypeInstance = userType191;
                    break;
                    
                case 192: // QuadeLia.Views.Tests.RC.DLT.DLTGameView
                    XamlUserType userType192 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType192.StaticInitializer = new StaticInitializer(StaticInitializer_192_DLTGameView);
                    userType192.SetIsLocalType();
                    xamlTypeInstance = userType192;
                    break;
                    
                case 193: // QuadeLia.Views.Tests.RC.DLT.DLTHelpOverlay
                    XamlUserType userType193 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType193.StaticInitializer = new StaticInitializer(StaticInitializer_193_DLTHelpOverlay);
                    userType193.AddMemberName("IsVisible");
                    userType193.SetIsLocalType();
                    xamlTypeInstance = userType193;
                    break;
                    
                case 194: // QuadeLia.Views.Tests.RC.DLT.DLTHelpSection
                    XamlUserType userType194 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType194.Activator = new Activator(Activate_194_DLTHelpSection);
                    userType194.AddMemberName("Title");
                    userType194.AddMemberName("SectionContent");
                    userType194.AddMemberName("ImageSource");
                    userType194.StaticInitializer = new StaticInitializer(StaticInitializer_194_DLTHelpSection);
                    userType194.SetIsLocalType();
                    xamlTypeInstance = userType194;
                    break;
                    
                case 195: // QuadeLia.Views.Tests.RC.DLT.DLTHelpView
                    XamlUserType userType195 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType195.Activator = new Activator(Activate_195_DLTHelpView);
                    userType195.StaticInitializer = new StaticInitializer(StaticInitializer_195_DLTHelpView);
                    userType195.SetIsLocalType();
                    xamlTypeInstance = userType195;
                    break;
                    
                case 196: // QuadeLia.Views.Tests.RC.DLT.DLTMenuScene
                    XamlUserType userType196 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType196.StaticInitializer = new StaticInitializer(StaticInitializer_196_DLTMenuScene);
                    userType196.SetIsLocalType();
                    xamlTypeInstance = userType196;
                    break;
                    
                case 197: // QuadeLia.Views.Tests.RC.DLT.DLTReportErrorsSuggestionsView
                    XamlUserType userType197 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType197.StaticInitializer = new StaticInitializer(StaticInitializer_197_DLTReportErrorsSuggestionsView);
                    userType197.AddMemberName("IsVisible");
                    userType197.SetIsLocalType();
                    xamlTypeInstance = userType197;
                    break;
                    
                case 198: // QuadeLia.Views.Tests.RC.DLT.DLTFullResultsView
                    XamlUserType userType198 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType198.StaticInitializer = new StaticInitializer(StaticInitializer_198_DLTFullResultsView);
                    userType198.SetIsLocalType();
                    xamlTypeInstance = userType198;
                    break;
                    
                case 199: // QuadeLia.Views.Tests.RC.DLT.DLTResultView
                    XamlUserType userType199 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType199.StaticInitializer = new StaticInitializer(StaticInitializer_199_DLTResultView);
                    userType199.SetIsLocalType();
                    xamlTypeInstance = userType199;
                    break;
                    
                case 200: // QuadeLia.Views.Tests.RC.DLT.DLTSimulatorView
                    XamlUserType userType200 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType200.StaticInitializer = new StaticInitializer(StaticInitializer_200_DLTSimulatorView);
                    userType200.SetIsLocalType();
                    xamlTypeInstance = userType200;
                    break;
                    
                case 201: // QuadeLia.Views.Tests.RC.RC.RCBreakView
                    XamlUserType userType201 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType201.StaticInitializer = new StaticInitializer(StaticInitializer_201_RCBreakView);
                    userType201.SetIsLocalType();
                    xamlTypeInstance = userType201;
                    break;
                    
                case 202: // QuadeLia.Views.Tests.RC.RC.RCGameView
                    XamlUserType userType202 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType202.StaticInitializer = new StaticInitializer(StaticInitializer_202_RCGameView);
                    userType202.AddMemberName("IsEmergencyActive");
                    userType202.AddMemberName("DLTIntegration");
                    userType202.AddMemberName("Settings");
                    userType202.AddMemberName("IsAzimuthVisible");
                    userType202.AddMemberName("IsMainPointerVisible");
                    userType202.AddMemberName("GameInputMethod");
                    userType202.AddMemberName("AzimuthRightEdgeX");
                    userType202.AddMemberName("PublicAzimuthZeroLabel");
                    userType202.AddMemberName("PublicAzimuthPlusLabel");
                    userType202.AddMemberName("PublicAzimuthMinusLabel");
                    userType202.SetIsLocalType();
                    xamlTypeInstance = userType202;
                    break;
                    
                case 203: // QuadeLia.Views.Tests.RC.RC.RCDLTIntegration
                    XamlUserType userType203 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType203.StaticInitializer = new StaticInitializer(StaticInitializer_203_RCDLTIntegration);
                    userType203.SetIsLocalType();
                    userType203.SetIsReturnTypeStub();
                    xamlTypeInstance = userType203;
                    break;
                    
                case 204: // QuadeLia.Views.Tests.RC.RCSettings
                    XamlUserType userType204 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType204.StaticInitializer = new StaticInitializer(StaticInitializer_204_RCSettings);
                    userType204.SetIsLocalType();
                    userType204.SetIsReturnTypeStub();
                    xamlTypeInstance = userType204;
                    break;
                    
                case 205:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 206: // QuadeLia.Views.Tests.RC.RC.RCEmergencyProceduresView
                    XamlUserType userType206 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType206.StaticInitializer = new StaticInitializer(StaticInitializer_206_RCEmergencyProceduresView);
                    userType206.SetIsLocalType();
                    xamlTypeInstance = userType206;
                    break;
                    
                case 207: // QuadeLia.Views.Tests.RC.RC.RCHelpSection
                    XamlUserType userType207 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType207.Activator = new Activator(Activate_207_RCHelpSection);
                    userType207.AddMemberName("Title");
                    userType207.AddMemberName("SectionContent");
                    userType207.AddMemberName("ImageSource");
                    userType207.StaticInitializer = new StaticInitializer(StaticInitializer_207_RCHelpSection);
                    userType207.SetIsLocalType();
                    xamlTypeInstance = userType207;
                    break;
                    
                case 208: // QuadeLia.Views.Tests.RC.RC.RCHelpView
                    XamlUserType userType208 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType208.Activator = new Activator(Activate_208_RCHelpView);
                    userType208.StaticInitializer = new StaticInitializer(StaticInitializer_208_RCHelpView);
                    userType208.SetIsLocalType();
                    xamlTypeInstance = userType208;
                    break;
                    
                case 209: // QuadeLia.Views.Tests.RC.RC.RCMenuScene
                    XamlUserType userType209 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType209.StaticInitializer = new StaticInitializer(StaticInitializer_209_RCMenuScene);
                    userType209.SetIsLocalType();
                    xamlTypeInstance = userType209;
                    break;
                    
                case 210: // QuadeLia.Views.Tests.RC.RC.RCReportErrorsSuggestionsView
                    XamlUserType userType210 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType210.StaticInitializer = new StaticInitializer(StaticInitializer_210_RCReportErrorsSuggestionsView);
                    userType210.AddMemberName("IsVisible");
                    userType210.SetIsLocalType();
                    xamlTypeInstance = userType210;
                    break;
                    
                case 211: // QuadeLia.Views.Tests.RC.RC.RCResultFullHelpView
                    XamlUserType userType211 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType211.Activator = new Activator(Activate_211_RCResultFullHelpView);
                    userType211.StaticInitializer = new StaticInitializer(StaticInitializer_211_RCResultFullHelpView);
                    userType211.SetIsLocalType();
                    xamlTypeInstance = userType211;
                    break;
                    
                case 212: // QuadeLia.Views.Tests.RC.RC.RCFullResultsView
                    XamlUserType userType212 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType212.StaticInitializer = new StaticInitializer(StaticInitializer_212_RCFullResultsView);
                    userType212.SetIsLocalType();
                    xamlTypeInstance = userType212;
                    break;
                    
                case 213: // QuadeLia.Views.Tests.RC.RC.RCResultHelpView
                    XamlUserType userType213 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType213.Activator = new Activator(Activate_213_RCResultHelpView);
                    userType213.StaticInitializer = new StaticInitializer(StaticInitializer_213_RCResultHelpView);
                    userType213.SetIsLocalType();
                    xamlTypeInstance = userType213;
                    break;
                    
                case 214: // QuadeLia.Views.Tests.RC.RC.RCResultView
                    XamlUserType userType214 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType214.StaticInitializer = new StaticInitializer(StaticInitializer_214_RCResultView);
                    userType214.SetIsLocalType();
                    xamlTypeInstance = userType214;
                    break;
                    
                case 215: // QuadeLia.Views.Tests.RC.RC.RCThreeSectionsResultsView
                    XamlUserType userType215 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType215.StaticInitializer = new StaticInitializer(StaticInitializer_215_RCThreeSectionsResultsView);
                    userType215.SetIsLocalType();
                    xamlTypeInstance = userType215;
                    break;
                    
                case 216: // QuadeLia.Views.Tests.RC.RC.RCSimulatorView
                    XamlUserType userType216 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType216.StaticInitializer = new StaticInitializer(StaticInitializer_216_RCSimulatorView);
                    userType216.SetIsLocalType();
                    xamlTypeInstance = userType216;
                    break;
                    
                case 217: // QuadeLia.Views.Tests.RC.TI.TIGameView
                    XamlUserType userType217 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType217.StaticInitializer = new StaticInitializer(StaticInitializer_217_TIGameView);
                    userType217.SetIsLocalType();
                    xamlTypeInstance = userType217;
                    break;
                    
                case 218: // QuadeLia.Views.Tests.RC.TI.TIHelpSection
                    XamlUserType userType218 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType218.Activator = new Activator(Activate_218_TIHelpSection);
                    userType218.AddMemberName("Title");
                    userType218.AddMemberName("SectionContent");
                    userType218.AddMemberName("ImageSource");
                    userType218.StaticInitializer = new StaticInitializer(StaticInitializer_218_TIHelpSection);
                    userType218.SetIsLocalType();
                    xamlTypeInstance = userType218;
                    break;
                    
                case 219:
                    xamlTypeInstance = new XamlSystemBaseType(typeName, realType);
                    break;
                    
                case 220: // QuadeLia.Views.Tests.RC.TI.TIHelpView
                    XamlUserType userType220 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType220.Activator = new Activator(Activate_220_TIHelpView);
                    userType220.StaticInitializer = new StaticInitializer(StaticInitializer_220_TIHelpView);
                    userType220.SetIsLocalType();
                    xamlTypeInstance = userType220;
                    break;
                    
                case 221: // QuadeLia.Views.Tests.RC.TI.TIMenuScene
                    XamlUserType userType221 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType221.StaticInitializer = new StaticInitializer(StaticInitializer_221_TIMenuScene);
                    userType221.SetIsLocalType();
                    xamlTypeInstance = userType221;
                    break;
                    
                case 222: // QuadeLia.Views.Tests.RC.TI.TIReportErrorsSuggestionsView
                    XamlUserType userType222 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType222.StaticInitializer = new StaticInitializer(StaticInitializer_222_TIReportErrorsSuggestionsView);
                    userType222.AddMemberName("IsVisible");
                    userType222.SetIsLocalType();
                    xamlTypeInstance = userType222;
                    break;
                    
                case 223: // QuadeLia.Views.Tests.RC.TI.TIResultView
                    XamlUserType userType223 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType223.StaticInitializer = new StaticInitializer(StaticInitializer_223_TIResultView);
                    userType223.AddMemberName("ViewModel");
                    userType223.SetIsLocalType();
                    xamlTypeInstance = userType223;
                    break;
                    
                case 224: // QuadeLia.Views.Tests.RC.TI.TIResultViewModel
                    XamlUserType userType224 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType224.StaticInitializer = new StaticInitializer(StaticInitializer_224_TIResultViewModel);
                    userType224.SetIsLocalType();
                    userType224.SetIsReturnTypeStub();
                    xamlTypeInstance = userType224;
                    break;
                    
                case 225: // QuadeLia.Views.Tests.RC.TI.TISimulatorView
                    XamlUserType userType225 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType225.StaticInitializer = new StaticInitializer(StaticInitializer_225_TISimulatorView);
                    userType225.SetIsLocalType();
                    xamlTypeInstance = userType225;
                    break;
                    
                case 226: // QuadeLia.Views.Tests.RC.UAV.MonoGameHost
                    XamlUserType userType226 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    userType226.Activator = new Activator(Activate_226_MonoGameHost);
                    userType226.AddMemberName("OnBackPressed");
                    userType226.AddMemberName("OnTestComplete");
                    userType226.AddMemberName("OnUpdateTargetInstruction");
                    userType226.AddMemberName("CurrentTargetInstruction");
                    userType226.StaticInitializer = new StaticInitializer(StaticInitializer_226_MonoGameHost);
                    userType226.SetIsLocalType();
                    xamlTypeInstance = userType226;
                    break;
                    
                case 227: // System.Action`1<System.Int32>
                    XamlUserType userType227 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.MulticastDelegate"));
                    userType227.StaticInitializer = new StaticInitializer(StaticInitializer_227_Action);
                    userType227.SetIsReturnTypeStub();
                    xamlTypeInstance = userType227;
                    break;
                    
                case 228: // System.Action`1<System.String>
                    XamlUserType userType228 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.MulticastDelegate"));
                    userType228.StaticInitializer = new StaticInitializer(StaticInitializer_228_Action);
                    userType228.SetIsReturnTypeStub();
                    xamlTypeInstance = userType228;
                    break;
                    
                case 229: // QuadeLia.Views.Tests.RC.UAV.UAVGameView
                    XamlUserType userType229 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType229.StaticInitializer = new StaticInitializer(StaticInitializer_229_UAVGameView);
                    userType229.AddMemberName("TargetInstructionText");
                    userType229.SetIsLocalType();
                    xamlTypeInstance = userType229;
                    break;
                    
                case 230: // QuadeLia.Views.Tests.RC.UAV.UAVHelpSection
                    XamlUserType userType230 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType230.Activator = new Activator(Activate_230_UAVHelpSection);
                    userType230.AddMemberName("Title");
                    userType230.AddMemberName("SectionContent");
                    userType230.AddMemberName("ImageSource");
                    userType230.StaticInitializer = new StaticInitializer(StaticInitializer_230_UAVHelpSection);
                    userType230.SetIsLocalType();
                    xamlTypeInstance = userType230;
                    break;
                    
                case 231: // QuadeLia.Views.Tests.RC.UAV.UAVHelpView
                    XamlUserType userType231 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType231.Activator = new Activator(Activate_231_UAVHelpView);
                    userType231.StaticInitializer = new StaticInitializer(StaticInitializer_231_UAVHelpView);
                    userType231.SetIsLocalType();
                    xamlTypeInstance = userType231;
                    break;
                    
                case 232: // QuadeLia.Views.Tests.RC.UAV.UAVMenuScene
                    XamlUserType userType232 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType232.StaticInitializer = new StaticInitializer(StaticInitializer_232_UAVMenuScene);
                    userType232.SetIsLocalType();
                    xamlTypeInstance = userType232;
                    break;
                    
                case 233: // QuadeLia.Views.Tests.RC.UAV.UAVReportErrorsSuggestionsView
                    XamlUserType userType233 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType233.StaticInitializer = new StaticInitializer(StaticInitializer_233_UAVReportErrorsSuggestionsView);
                    userType233.AddMemberName("IsVisible");
                    userType233.SetIsLocalType();
                    xamlTypeInstance = userType233;
                    break;
                    
                case 234: // QuadeLia.Views.Tests.RC.UAV.UAVResultView
                    XamlUserType userType234 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType234.StaticInitializer = new StaticInitializer(StaticInitializer_234_UAVResultView);
                    userType234.SetIsLocalType();
                    xamlTypeInstance = userType234;
                    break;
                    
                case 235: // QuadeLia.Views.Tests.RC.UAV.UAVSimulatorView
                    XamlUserType userType235 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType235.StaticInitializer = new StaticInitializer(StaticInitializer_235_UAVSimulatorView);
                    userType235.SetIsLocalType();
                    xamlTypeInstance = userType235;
                    break;
                    
                case 236: // QuadeLia.Views.Tests.PBM.SecondaryTestSelectionCellView
                    XamlUserType userType236 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType236.Activator = new Activator(Activate_236_SecondaryTestSelectionCellView);
                    userType236.AddMemberName("PbmCellOption");
                    userType236.StaticInitializer = new StaticInitializer(StaticInitializer_236_SecondaryTestSelectionCellView);
                    userType236.SetIsLocalType();
                    xamlTypeInstance = userType236;
                    break;
                    
                case 237: // QuadeLia.Views.Tests.PBM.SecondaryTestSelectionCellView/SecondaryTestCellOption
                    XamlUserType userType237 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType237.StaticInitializer = new StaticInitializer(StaticInitializer_237_SecondaryTestSelectionCellOption);
                    userType237.SetIsLocalType();
                    userType237.SetIsReturnTypeStub();
                    xamlTypeInstance = userType237;
                    break;
                    
                case 238: // QuadeLia.Views.Tests.PBM.SecondaryTestSelectionView
                    XamlUserType userType238 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType238.StaticInitializer = new StaticInitializer(StaticInitializer_238_SecondaryTestSelectionView);
                    userType238.AddMemberName("ViewModel");
                    userType238.SetIsLocalType();
                    xamlTypeInstance = userType238;
                    break;
                    
                case 239: // QuadeLia.Views.Tests.PBM.SecondaryTestSelectionViewModel
                    XamlUserType userType239 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType239.StaticInitializer = new StaticInitializer(StaticInitializer_239_SecondaryTestSelectionViewModel);
                    userType239.SetIsLocalType();
                    userType239.SetIsReturnTypeStub();
                    xamlTypeInstance = userType239;
                    break;
                    
                case 240: // QuadeLia.Views.Tests.PBM.TestQuestionLoadErrorView
                    XamlUserType userType240 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType240.Activator = new Activator(Activate_240_TestQuestionLoadErrorView);
                    userType240.StaticInitializer = new StaticInitializer(StaticInitializer_240_TestQuestionLoadErrorView);
                    userType240.SetIsLocalType();
                    xamlTypeInstance = userType240;
                    break;
                    
                case 241: // QuadeLia.Views.Tests.PBM.StandardTestView
                    XamlUserType userType241 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType241.Activator = new Activator(Activate_241_StandardTestView);
                    userType241.StaticInitializer = new StaticInitializer(StaticInitializer_241_StandardTestView);
                    userType241.SetIsLocalType();
                    xamlTypeInstance = userType241;
                    break;
                    
                case 242: // QuadeLia.Views.Tests.PBM.TestInstructionView
                    XamlUserType userType242 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType242.Activator = new Activator(Activate_242_TestInstructionView);
                    userType242.StaticInitializer = new StaticInitializer(StaticInitializer_242_TestInstructionView);
                    userType242.SetIsLocalType();
                    xamlTypeInstance = userType242;
                    break;
                    
                case 243: // QuadeLia.Views.Tests.PBM.SynopsisCard
                    XamlUserType userType243 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType243.Activator = new Activator(Activate_243_SynopsisCard);
                    userType243.AddMemberName("TestManager");
                    userType243.AddMemberName("CompletedTestData");
                    userType243.AddMemberName("TotalQuestionsAnswered");
                    userType243.AddMemberName("EasyCorrect");
                    userType243.AddMemberName("EasyIncorrect");
                    userType243.AddMemberName("ModerateCorrect");
                    userType243.AddMemberName("ModerateIncorrect");
                    userType243.AddMemberName("HardCorrect");
                    userType243.AddMemberName("HardIncorrect");
                    userType243.AddMemberName("VeryHardCorrect");
                    userType243.AddMemberName("VeryHardIncorrect");
                    userType243.AddMemberName("TotalPossibleQuestions");
                    userType243.AddMemberName("TotalCorrectQuestions");
                    userType243.AddMemberName("TotalIncorrectQuestions");
                    userType243.AddMemberName("MultiDifficultyVisibility");
                    userType243.AddMemberName("SingleDifficultyVisibility");
                    userType243.StaticInitializer = new StaticInitializer(StaticInitializer_243_SynopsisCard);
                    userType243.SetIsLocalType();
                    xamlTypeInstance = userType243;
                    break;
                    
                case 244: // QuadeLia.Views.Tests.PBM.TestQuestionBankManager
                    XamlUserType userType244 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType244.StaticInitializer = new StaticInitializer(StaticInitializer_244_TestQuestionBankManager);
                    userType244.SetIsLocalType();
                    userType244.SetIsReturnTypeStub();
                    xamlTypeInstance = userType244;
                    break;
                    
                case 245: // QuadeLia.Views.Tests.PBM.TestQuestionBankManager/CompletedTestData
                    XamlUserType userType245 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType245.StaticInitializer = new StaticInitializer(StaticInitializer_245_CompletedTestData);
                    userType245.SetIsLocalType();
                    userType245.SetIsReturnTypeStub();
                    xamlTypeInstance = userType245;
                    break;
                    
                case 246: // QuadeLia.Views.Tests.PBM.TestReviewQuestionCard
                    XamlUserType userType246 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType246.Activator = new Activator(Activate_246_TestReviewQuestionCard);
                    userType246.AddMemberName("TestQuestion");
                    userType246.AddMemberName("IsExplanationAvailable");
                    userType246.AddMemberName("ExplanationVisibility");
                    userType246.StaticInitializer = new StaticInitializer(StaticInitializer_246_TestReviewQuestionCard);
                    userType246.SetIsLocalType();
                    xamlTypeInstance = userType246;
                    break;
                    
                case 247: // QuadeLia.Views.Tests.PBM.ReviewQuestionCard/TestQuestion
                    XamlUserType userType247 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType247.StaticInitializer = new StaticInitializer(StaticInitializer_247_TestQuestion);
                    userType247.SetIsLocalType();
                    userType247.SetIsReturnTypeStub();
                    xamlTypeInstance = userType247;
                    break;
                    
                case 248: // QuadeLia.Views.Tests.PBM.HorizontalWheelScroll
                    XamlUserType userType248 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType248.StaticInitializer = new StaticInitializer(StaticInitializer_248_HorizontalWheelScroll);
                    userType248.AddMemberName("Enabled");
                    userType248.SetIsLocalType();
                    xamlTypeInstance = userType248;
                    break;
                    
                case 249: // QuadeLia.Views.Tests.PBM.TestReviewView
                    XamlUserType userType249 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType249.Activator = new Activator(Activate_249_TestReviewView);
                    userType249.StaticInitializer = new StaticInitializer(StaticInitializer_249_TestReviewView);
                    userType249.SetIsLocalType();
                    xamlTypeInstance = userType249;
                    break;
                    
                case 250: // QuadeLia.Views.Tests.PBM.TestSelectionCellView
                    XamlUserType userType250 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType250.Activator = new Activator(Activate_250_TestSelectionCellView);
                    userType250.AddMemberName("TestCellOption");
                    userType250.StaticInitializer = new StaticInitializer(StaticInitializer_250_TestSelectionCellView);
                    userType250.SetIsLocalType();
                    xamlTypeInstance = userType250;
                    break;
                    
                case 251: // QuadeLia.Views.Tests.PBM.TestSelectionCellView/TestCellOption
                    XamlUserType userType251 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType251.StaticInitializer = new StaticInitializer(StaticInitializer_251_TestCellOption);
                    userType251.SetIsLocalType();
                    userType251.SetIsReturnTypeStub();
                    xamlTypeInstance = userType251;
                    break;
                    
                case 252: // QuadeLia.Views.Tests.PBM.TestSelectionView
                    XamlUserType userType252 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType252.StaticInitializer = new StaticInitializer(StaticInitializer_252_TestSelectionView);
                    userType252.AddMemberName("ViewModel");
                    userType252.SetIsLocalType();
                    xamlTypeInstance = userType252;
                    break;
                    
                case 253: // QuadeLia.Views.Tests.PBM.TestSelectionViewModel
                    XamlUserType userType253 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                    userType253.StaticInitializer = new StaticInitializer(StaticInitializer_253_TestSelectionViewModel);
                    userType253.SetIsLocalType();
                    userType253.SetIsReturnTypeStub();
                    xamlTypeInstance = userType253;
                    break;
                    
                case 254: // QuadeLia.Views.Tests.PBM.ACT.ACTSimulatorCard
                    XamlUserType userType254 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType254.Activator = new Activator(Activate_254_ACTSimulatorCard);
                    userType254.AddMemberName("Card");
                    userType254.StaticInitializer = new StaticInitializer(StaticInitializer_254_ACTSimulatorCard);
                    userType254.SetIsLocalType();
                    xamlTypeInstance = userType254;
                    break;
                    
                case 255: // QuadeLia.Views.Tests.PBM.ACT.ACTProgressCard
                    XamlUserType userType255 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType255.StaticInitializer = new StaticInitializer(StaticInitializer_255_ACTProgressCard);
                    userType255.SetIsLocalType();
                    userType255.SetIsReturnTypeStub();
                    xamlTypeInstance = userType255;
                    break;
                    
                case 256: // QuadeLia.Views.Tests.PBM.CompletedTestCard
                    XamlUserType userType256 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType256.Activator = new Activator(Activate_256_CompletedTestCard);
                    userType256.AddMemberName("TestData");
                    userType256.AddMemberName("TotalQuestionsAnswered");
                    userType256.AddMemberName("EasyCorrect");
                    userType256.AddMemberName("EasyIncorrect");
                    userType256.AddMemberName("ModerateCorrect");
                    userType256.AddMemberName("ModerateIncorrect");
                    userType256.AddMemberName("HardCorrect");
                    userType256.AddMemberName("HardIncorrect");
                    userType256.AddMemberName("VeryHardCorrect");
                    userType256.AddMemberName("VeryHardIncorrect");
                    userType256.AddMemberName("TotalPossibleQuestions");
                    userType256.AddMemberName("TotalCorrectQuestions");
                    userType256.AddMemberName("TotalIncorrectQuestions");
                    userType256.AddMemberName("MultiDifficultyVisibility");
                    userType256.AddMemberName("SingleDifficultyVisibility");
                    userType256.StaticInitializer = new StaticInitializer(StaticInitializer_256_CompletedTestCard);
                    userType256.SetIsLocalType();
                    xamlTypeInstance = userType256;
                    break;
                    
                case 257: // QuadeLia.Views.Tests.PBM.DLT.DLTSimulatorCard
                    XamlUserType userType257 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType257.Activator = new Activator(Activate_257_DLTSimulatorCard);
                    userType257.AddMemberName("DLTTestData");
                    userType257.StaticInitializer = new StaticInitializer(StaticInitializer_257_DLTSimulatorCard);
                    userType257.SetIsLocalType();
                    xamlTypeInstance = userType257;
                    break;
                    
                case 258: // QuadeLia.Views.Tests.PBM.DLT.DLTCompletedTestCard/DichoticListeningTestData
                    XamlUserType userType258 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType258.StaticInitializer = new StaticInitializer(StaticInitializer_258_DichoticListeningTestData);
                    userType258.SetIsLocalType();
                    userType258.SetIsReturnTypeStub();
                    xamlTypeInstance = userType258;
                    break;
                    
                case 259: // QuadeLia.Views.Tests.FAB.FullASTBCard
                    XamlUserType userType259 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType259.Activator = new Activator(Activate_259_FullASTBCard);
                    userType259.AddMemberName("MathEasy");
                    userType259.AddMemberName("MathModerate");
                    userType259.AddMemberName("MathHard");
                    userType259.AddMemberName("MathVeryHard");
                    userType259.AddMemberName("ReadingAll");
                    userType259.AddMemberName("MechEasy");
                    userType259.AddMemberName("MechModerate");
                    userType259.AddMemberName("MechHard");
                    userType259.AddMemberName("MechVeryHard");
                    userType259.AddMemberName("AviaEasy");
                    userType259.AddMemberName("AviaModerate");
                    userType259.AddMemberName("AviaHard");
                    userType259.AddMemberName("AviaVeryHard");
                    userType259.AddMemberName("TestData");
                    userType259.AddMemberName("DateTaken");
                    userType259.StaticInitializer = new StaticInitializer(StaticInitializer_259_FullASTBCard);
                    userType259.SetIsLocalType();
                    xamlTypeInstance = userType259;
                    break;
                    
                case 260: // QuadeLia.Views.Tests.FAB.FullASTBCard/DifficultyProgressData
                    XamlUserType userType260 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType260.StaticInitializer = new StaticInitializer(StaticInitializer_260_DifficultyProgressData);
                    userType260.SetIsLocalType();
                    userType260.SetIsReturnTypeStub();
                    xamlTypeInstance = userType260;
                    break;
                    
                case 261: // QuadeLia.Views.Tests.FAB.FullRunProgressCard
                    XamlUserType userType261 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType261.Activator = new Activator(Activate_261_FullRunProgressCard);
                    userType261.AddMemberName("Summary");
                    userType261.StaticInitializer = new StaticInitializer(StaticInitializer_261_FullRunProgressCard);
                    userType261.SetIsLocalType();
                    xamlTypeInstance = userType261;
                    break;
                    
                case 262: // QuadeLia.Views.Tests.FAB.FullRunProgressCard/FullRunSessionSummary
                    XamlUserType userType262 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType262.StaticInitializer = new StaticInitializer(StaticInitializer_262_FullRunSessionSummary);
                    userType262.SetIsLocalType();
                    userType262.SetIsReturnTypeStub();
                    xamlTypeInstance = userType262;
                    break;
                    
                case 263: // QuadeLia.Views.Tests.FAB.NoDataCard
                    XamlUserType userType263 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType263.Activator = new Activator(Activate_263_NoDataCard);
                    userType263.AddMemberName("Message");
                    userType263.StaticInitializer = new StaticInitializer(StaticInitializer_263_NoDataCard);
                    userType263.SetIsLocalType();
                    xamlTypeInstance = userType263;
                    break;
                    
                case 264: // QuadeLia.Views.Tests.RC.RC.RCSimulatorCard
                    XamlUserType userType264 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType264.Activator = new Activator(Activate_264_RCSimulatorCard);
                    userType264.AddMemberName("RCTestData");
                    userType264.AddMemberName("ControllerText");
                    userType264.AddMemberName("ControllerVisibility");
                    userType264.AddMemberName("LockedOnText");
                    userType264.AddMemberName("LockedOnColorHex");
                    userType264.AddMemberName("ElapsedTimeText");
                    userType264.AddMemberName("TargetBiasVisibility");
                    userType264.AddMemberName("TargetBiasColorHex");
                    userType264.AddMemberName("AzimuthPercentageText");
                    userType264.AddMemberName("MainPercentageText");
                    userType264.AddMemberName("DLTScoreVisibility");
                    userType264.AddMemberName("DLTScoreText");
                    userType264.AddMemberName("DLTScoreColorHex");
                    userType264.AddMemberName("EmergencyCardsVisibility");
                    userType264.AddMemberName("EmergencyTimeText");
                    userType264.AddMemberName("EmergencyTimeColorHex");
                    userType264.AddMemberName("EmergencyResponseText");
                    userType264.AddMemberName("EmergencyResponseColorHex");
                    userType264.AddMemberName("TestTitleText");
                    userType264.AddMemberName("MainPerformanceRowVisibility");
                    userType264.AddMemberName("ThreeSectionsSectionScoresVisibility");
                    userType264.AddMemberName("ThreeSectionsThrottleScoreText");
                    userType264.AddMemberName("ThreeSectionsThrottleScoreColorHex");
                    userType264.AddMemberName("ThreeSectionsJoystickScoreText");
                    userType264.AddMemberName("ThreeSectionsJoystickScoreColorHex");
                    userType264.AddMemberName("ThreeSectionsComboScoreText");
                    userType264.AddMemberName("ThreeSectionsComboScoreColorHex");
                    userType264.AddMemberName("ThreeSectionsSummaryVisibility");
                    userType264.AddMemberName("ThreeSectionsOverallText");
                    userType264.AddMemberName("ThreeSectionsOverallColorHex");
                    userType264.AddMemberName("ThreeSectionsTotalTimeText");
                    userType264.AddMemberName("ThreeSectionsThrottleChevronText");
                    userType264.AddMemberName("ThreeSectionsJoystickChevronText");
                    userType264.AddMemberName("ThreeSectionsComboChevronText");
                    userType264.AddMemberName("ThreeSectionsExpandedDetailsVisibility");
                    userType264.AddMemberName("ThreeSectionsExpandedDetailsTitleText");
                    userType264.AddMemberName("ThreeSectionsExpandedLockedOnText");
                    userType264.AddMemberName("ThreeSectionsExpandedLockedOnColorHex");
                    userType264.AddMemberName("ThreeSectionsExpandedElapsedTimeText");
                    userType264.AddMemberName("ThreeSectionsExpandedTargetBiasVisibility");
                    userType264.AddMemberName("ThreeSectionsExpandedTargetBiasColorHex");
                    userType264.AddMemberName("ThreeSectionsExpandedAzimuthPercentageText");
                    userType264.AddMemberName("ThreeSectionsExpandedMainPercentageText");
                    userType264.AddMemberName("ThreeSectionsExpandedDLTScoreVisibility");
                    userType264.AddMemberName("ThreeSectionsExpandedDLTScoreText");
                    userType264.AddMemberName("ThreeSectionsExpandedDLTScoreColorHex");
                    userType264.AddMemberName("ThreeSectionsExpandedEmergencyCardsVisibility");
                    userType264.AddMemberName("ThreeSectionsExpandedEmergencyPresentedText");
                    userType264.AddMemberName("ThreeSectionsExpandedEmergencyPresentedColorHex");
                    userType264.AddMemberName("ThreeSectionsExpandedEmergencyTimeText");
                    userType264.AddMemberName("ThreeSectionsExpandedEmergencyTimeColorHex");
                    userType264.AddMemberName("ThreeSectionsExpandedEmergencyResponseText");
                    userType264.AddMemberName("ThreeSectionsExpandedEmergencyResponseColorHex");
                    userType264.AddMemberName("RcFullPrimarySectionScoresVisibility");
                    userType264.AddMemberName("RcFullLowerDualRowVisibility");
                    userType264.AddMemberName("RcFullLowerEmergenciesOnlyVisibility");
                    userType264.AddMemberName("RcFullThrottleScoreText");
                    userType264.AddMemberName("RcFullJoystickScoreText");
                    userType264.AddMemberName("RcFullComboScoreText");
                    userType264.AddMemberName("RcFullListeningScoreText");
                    userType264.AddMemberName("RcFullTrackingScoreText");
                    userType264.AddMemberName("RcFullTrackingScoreColorHex");
                    userType264.AddMemberName("RcFullListeningAccuracyText");
                    userType264.AddMemberName("RcFullListeningAccuracyColorHex");
                    userType264.AddMemberName("RcFullListeningAccuracyVisibility");
                    userType264.AddMemberName("RcFullEmergenciesScoreText");
                    userType264.AddMemberName("RcFullThrottleScoreColorHex");
                    userType264.AddMemberName("RcFullJoystickScoreColorHex");
                    userType264.AddMemberName("RcFullComboScoreColorHex");
                    userType264.AddMemberName("RcFullListeningScoreColorHex");
                    userType264.AddMemberName("RcFullEmergenciesScoreColorHex");
                    userType264.AddMemberName("RcFullThrottleChevronText");
                    userType264.AddMemberName("RcFullJoystickChevronText");
                    userType264.AddMemberName("RcFullComboChevronText");
                    userType264.AddMemberName("RcFullListeningChevronText");
                    userType264.AddMemberName("RcFullEmergenciesChevronText");
                    userType264.AddMemberName("RcFullExpandedDetailsVisibility");
                    userType264.AddMemberName("RcFullExpandedDetailsTitleText");
                    userType264.AddMemberName("RcFullExpandedLockedOnText");
                    userType264.AddMemberName("RcFullExpandedLockedOnColorHex");
                    userType264.AddMemberName("RcFullExpandedElapsedTimeText");
                    userType264.AddMemberName("RcFullExpandedTargetBiasVisibility");
                    userType264.AddMemberName("RcFullExpandedTargetBiasColorHex");
                    userType264.AddMemberName("RcFullExpandedAzimuthPercentageText");
                    userType264.AddMemberName("RcFullExpandedMainPercentageText");
                    userType264.AddMemberName("RcFullExpandedDLTScoreVisibility");
                    userType264.AddMemberName("RcFullExpandedDLTScoreText");
                    userType264.AddMemberName("RcFullExpandedDLTScoreColorHex");
                    userType264.AddMemberName("RcFullExpandedEmergencySessionCardsVisibility");
                    userType264.AddMemberName("RcFullExpandedEmergencySession1Text");
                    userType264.AddMemberName("RcFullExpandedEmergencySession1ColorHex");
                    userType264.AddMemberName("RcFullExpandedEmergencySession1Visibility");
                    userType264.AddMemberName("RcFullExpandedEmergencySession2Text");
                    userType264.AddMemberName("RcFullExpandedEmergencySession2ColorHex");
                    userType264.AddMemberName("RcFullExpandedEmergencySession2Visibility");
                    userType264.AddMemberName("RcFullExpandedEmergencySession3Text");
                    userType264.AddMemberName("RcFullExpandedEmergencySession3ColorHex");
                    userType264.AddMemberName("RcFullExpandedEmergencySession3Visibility");
                    userType264.StaticInitializer = new StaticInitializer(StaticInitializer_264_RCSimulatorCard);
                    userType264.SetIsLocalType();
                    xamlTypeInstance = userType264;
                    break;
                    
                case 265: // QuadeLia.Views.Tests.PBM.RearCockpit.RearCockpitGameData
                    XamlUserType userType265 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType265.StaticInitializer = new StaticInitializer(StaticInitializer_265_RearCockpitGameData);
                    userType265.SetIsLocalType();
                    userType265.SetIsReturnTypeStub();
                    xamlTypeInstance = userType265;
                    break;
                    
                case 266: // QuadeLia.Views.Tests.RC.TI.TISimulatorCard
                    XamlUserType userType266 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType266.Activator = new Activator(Activate_266_TISimulatorCard);
                    userType266.AddMemberName("TITestData");
                    userType266.AddMemberName("CardTitleText");
                    userType266.AddMemberName("LearningModeText");
                    userType266.AddMemberName("LearningModeVisibility");
                    userType266.AddMemberName("ReactionTimeVisibility");
                    userType266.AddMemberName("FormattedAverageTime");
                    userType266.StaticInitializer = new StaticInitializer(StaticInitializer_266_TISimulatorCard);
                    userType266.SetIsLocalType();
                    xamlTypeInstance = userType266;
                    break;
                    
                case 267: // QuadeLia.Views.Tests.PBM.TI.TerrainIdentificationTestData
                    XamlUserType userType267 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType267.StaticInitializer = new StaticInitializer(StaticInitializer_267_TerrainIdentificationTestData);
                    userType267.SetIsLocalType();
                    userType267.SetIsReturnTypeStub();
                    xamlTypeInstance = userType267;
                    break;
                    
                case 268: // QuadeLia.Views.Tests.RC.UAV.UAVSimulatorCard
                    XamlUserType userType268 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType268.Activator = new Activator(Activate_268_UAVSimulatorCard);
                    userType268.AddMemberName("UAVTestData");
                    userType268.AddMemberName("CorrectRatioColorHex");
                    userType268.AddMemberName("ReactionTimeColorHex");
                    userType268.AddMemberName("FormattedAverageTime");
                    userType268.StaticInitializer = new StaticInitializer(StaticInitializer_268_UAVSimulatorCard);
                    userType268.SetIsLocalType();
                    xamlTypeInstance = userType268;
                    break;
                    
                case 269: // QuadeLia.Views.Tests.RC.UAV.UAVTestData
                    XamlUserType userType269 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType269.StaticInitializer = new StaticInitializer(StaticInitializer_269_UAVTestData);
                    userType269.SetIsLocalType();
                    userType269.SetIsReturnTypeStub();
                    xamlTypeInstance = userType269;
                    break;
                    
                case 270: // QuadeLia.Views.Utils.ErrorStatusBanner
                    XamlUserType userType270 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType270.Activator = new Activator(Activate_270_ErrorStatusBanner);
                    userType270.StaticInitializer = new StaticInitializer(StaticInitializer_270_ErrorStatusBanner);
                    userType270.SetIsLocalType();
                    xamlTypeInstance = userType270;
                    break;
                    
                case 271: // Microsoft.UI.Xaml.Controls.ItemsRepeater
                    XamlUserType userType271 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                    userType271.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate");
                    userType271.Activator = new Activator(Activate_271_ItemsRepeater);
                    userType271.AddMemberName("ItemTemplate");
                    userType271.AddMemberName("ItemsSource");
                    userType271.AddMemberName("Layout");
                    userType271.AddMemberName("Background");
                    userType271.AddMemberName("HorizontalCacheLength");
                    userType271.AddMemberName("ItemTransitionProvider");
                    userType271.AddMemberName("ItemsSourceView");
                    userType271.AddMemberName("VerticalCacheLength");
                    userType271.StaticInitializer = new StaticInitializer(StaticInitializer_271_ItemsRepeater);
                    xamlTypeInstance = userType271;
                    break;
                    
                case 272: // Microsoft.UI.Xaml.Controls.Layout
                    XamlUserType userType272 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType272.StaticInitializer = new StaticInitializer(StaticInitializer_272_Layout);
                    userType272.AddMemberName("IndexBasedLayoutOrientation");
                    xamlTypeInstance = userType272;
                    break;
                    
                case 273: // Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider
                    XamlUserType userType273 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType273.StaticInitializer = new StaticInitializer(StaticInitializer_273_ItemCollectionTransitionProvider);
                    userType273.SetIsReturnTypeStub();
                    xamlTypeInstance = userType273;
                    break;
                    
                case 274: // Microsoft.UI.Xaml.Controls.ItemsSourceView
                    XamlUserType userType274 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                    userType274.StaticInitializer = new StaticInitializer(StaticInitializer_274_ItemsSourceView);
                    userType274.SetIsReturnTypeStub();
                    xamlTypeInstance = userType274;
                    break;
                    
                case 275: // Microsoft.UI.Xaml.Controls.StackLayout
                    XamlUserType userType275 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.VirtualizingLayout"));
                    userType275.Activator = new Activator(Activate_275_StackLayout);
                    userType275.StaticInitializer = new StaticInitializer(StaticInitializer_275_StackLayout);
                    userType275.AddMemberName("Orientation");
                    userType275.AddMemberName("Spacing");
                    xamlTypeInstance = userType275;
                    break;
                    
                case 276: // Microsoft.UI.Xaml.Controls.VirtualizingLayout
                    xamlTypeInstance = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout"))
                    {
                        Activator = new Activator(Activate_276_VirtualizingLayout),
                        StaticInitializer = new StaticInitializer(StaticInitializer_276_VirtualizingLayout)
                    };
                    break;
                    
                case 277: // Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation
                    XamlUserType userType277 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Enum"));
                    userType277.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.None);
                    userType277.AddEnumValue("TopToBottom", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.TopToBottom);
                    userType277.AddEnumValue("LeftToRight", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.LeftToRight);
                    userType277.StaticInitializer = new StaticInitializer(StaticInitializer_277_IndexBasedLayoutOrientation);
                    xamlTypeInstance = userType277;
                    break;
                    
                case 278: // Microsoft.UI.Xaml.Controls.TreeViewNode
                    XamlUserType userType278 = new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType278.Activator = new Activator(Activate_278_TreeViewNode);
                    userType278.AddMemberName("Children");
                    userType278.AddMemberName("Content");
                    userType278.AddMemberName("Depth");
                    userType278.AddMemberName("HasChildren");
                    userType278.AddMemberName("HasUnrealizedChildren");
                    userType278.AddMemberName("IsExpanded");
                    userType278.AddMemberName("Parent");
                    userType278.StaticInitializer = new StaticInitializer(StaticInitializer_278_TreeViewNode);
                    userType278.SetIsBindable();
                    xamlTypeInstance = userType278;
                    break;
                    
                case 279: // System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>
                    XamlUserType userType279 = new XamlUserType(this, typeName, realType, null);
                    userType279.StaticInitializer = new StaticInitializer(StaticInitializer_279_IList);
                    userType279.CollectionAdd = new AddToCollection(VectorAdd_279_IList);
                    userType279.SetIsReturnTypeStub();
                    xamlTypeInstance = userType279;
                    break;
            }
            return xamlTypeInstance;
        }
    }
}
