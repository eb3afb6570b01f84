#pragma warning disable 1591

namespace QuadeLia.QuadeLia_XamlTypeInfo
{
    partial class XamlTypeInfoProvider
    {
        private object get_104_DifficultyProgressBarMulti_ModerateCorrectVisibility(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).ModerateCorrectVisibility;
        }
        private object get_105_DifficultyProgressBarMulti_ModerateIncorrectVisibility(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).ModerateIncorrectVisibility;
        }
        private object get_106_DifficultyProgressBarMulti_HardCorrectHeight(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrectHeight;
        }
        private object get_107_DifficultyProgressBarMulti_HardIncorrectHeight(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrectHeight;
        }
        private object get_108_DifficultyProgressBarMulti_HardGreenBarCornerRadius(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).HardGreenBarCornerRadius;
        }
        private object get_109_DifficultyProgressBarMulti_HardRedBarCornerRadius(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).HardRedBarCornerRadius;
        }
        private object get_110_DifficultyProgressBarMulti_HardCorrectVisibility(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).HardCorrectVisibility;
        }
        private object get_111_DifficultyProgressBarMulti_HardIncorrectVisibility(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).HardIncorrectVisibility;
        }
        private object get_112_DifficultyProgressBarMulti_VeryHardCorrectHeight(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrectHeight;
        }
        private object get_113_DifficultyProgressBarMulti_VeryHardIncorrectHeight(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrectHeight;
        }
        private object get_114_DifficultyProgressBarMulti_VeryHardGreenBarCornerRadius(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardGreenBarCornerRadius;
        }
        private object get_115_DifficultyProgressBarMulti_VeryHardRedBarCornerRadius(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardRedBarCornerRadius;
        }
        private object get_116_DifficultyProgressBarMulti_VeryHardCorrectVisibility(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardCorrectVisibility;
        }
        private object get_117_DifficultyProgressBarMulti_VeryHardIncorrectVisibility(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarMulti)instance).VeryHardIncorrectVisibility;
        }
        private object get_118_DifficultyProgressBarSingle_TotalQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance).TotalQuestions;
        }
        private void set_118_DifficultyProgressBarSingle_TotalQuestions(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.DifficultyProgressBarSingle inst = (global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance;
            int typedValue = (int)Value;
            inst.TotalQuestions = typedValue;
        }
        private object get_119_DifficultyProgressBarSingle_CorrectQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance).CorrectQuestions;
        }
        private void set_119_DifficultyProgressBarSingle_CorrectQuestions(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.DifficultyProgressBarSingle inst = (global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance;
            int typedValue = (int)Value;
            inst.CorrectQuestions = typedValue;
        }
        private object get_120_DifficultyProgressBarSingle_IncorrectQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance).IncorrectQuestions;
        }
        private void set_120_DifficultyProgressBarSingle_IncorrectQuestions(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.DifficultyProgressBarSingle inst = (global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance;
            int typedValue = (int)Value;
            inst.IncorrectQuestions = typedValue;
        }
        private object get_121_DifficultyProgressBarSingle_DifficultyTitle(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance).DifficultyTitle;
        }
        private void set_121_DifficultyProgressBarSingle_DifficultyTitle(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.DifficultyProgressBarSingle inst = (global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance;
            string typedValue = (string)Value;
            inst.DifficultyTitle = typedValue;
        }
        private object get_122_DifficultyProgressBarSingle_CorrectHeight(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance).CorrectHeight;
        }
        private object get_123_DifficultyProgressBarSingle_IncorrectHeight(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance).IncorrectHeight;
        }
        private object get_124_DifficultyProgressBarSingle_GreenBarCornerRadius(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance).GreenBarCornerRadius;
        }
        private object get_125_DifficultyProgressBarSingle_RedBarCornerRadius(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance).RedBarCornerRadius;
        }
        private object get_126_DifficultyProgressBarSingle_CorrectVisibility(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance).CorrectVisibility;
        }
        private object get_127_DifficultyProgressBarSingle_IncorrectVisibility(object instance)
        {
            return ((global::QuadeLia.Views.Controls.DifficultyProgressBarSingle)instance).IncorrectVisibility;
        }
        private object get_128_LinearProgressBar_Value(object instance)
        {
            return ((global::QuadeLia.Views.Controls.LinearProgressBar)instance).Value;
        }
        private void set_128_LinearProgressBar_Value(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.LinearProgressBar inst = (global::QuadeLia.Views.Controls.LinearProgressBar)instance;
            double typedValue = (double)Value;
            inst.Value = typedValue;
        }
        private object get_129_LinearProgressBar_TrackColor(object instance)
        {
            return ((global::QuadeLia.Views.Controls.LinearProgressBar)instance).TrackColor;
        }
        private void set_129_LinearProgressBar_TrackColor(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.LinearProgressBar inst = (global::QuadeLia.Views.Controls.LinearProgressBar)instance;
            global::Microsoft.UI.Xaml.Media.Brush typedValue = (global::Microsoft.UI.Xaml.Media.Brush)Value;
            inst.TrackColor = typedValue;
        }
        private object get_130_LinearProgressBar_ProgressColor(object instance)
        {
            return ((global::QuadeLia.Views.Controls.LinearProgressBar)instance).ProgressColor;
        }
        private void set_130_LinearProgressBar_ProgressColor(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.LinearProgressBar inst = (global::QuadeLia.Views.Controls.LinearProgressBar)instance;
            global::Microsoft.UI.Xaml.Media.Brush typedValue = (global::Microsoft.UI.Xaml.Media.Brush)Value;
            inst.ProgressColor = typedValue;
        }
        private object get_131_LinearProgressBar_CornerRadius(object instance)
        {
            return ((global::QuadeLia.Views.Controls.LinearProgressBar)instance).CornerRadius;
        }
        private void set_131_LinearProgressBar_CornerRadius(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.LinearProgressBar inst = (global::QuadeLia.Views.Controls.LinearProgressBar)instance;
            global::Microsoft.UI.Xaml.CornerRadius typedValue = (global::Microsoft.UI.Xaml.CornerRadius)Value;
            inst.CornerRadius = typedValue;
        }
        private object get_132_VerticalProgressBar_CorrectQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).CorrectQuestions;
        }
        private void set_132_VerticalProgressBar_CorrectQuestions(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.VerticalProgressBar inst = (global::QuadeLia.Views.Controls.VerticalProgressBar)instance;
            double typedValue = (double)Value;
            inst.CorrectQuestions = typedValue;
        }
        private object get_133_VerticalProgressBar_IncorrectQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).IncorrectQuestions;
        }
        private void set_133_VerticalProgressBar_IncorrectQuestions(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.VerticalProgressBar inst = (global::QuadeLia.Views.Controls.VerticalProgressBar)instance;
            double typedValue = (double)Value;
            inst.IncorrectQuestions = typedValue;
        }
        private object get_134_VerticalProgressBar_TotalQuestionsAnswered(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).TotalQuestionsAnswered;
        }
        private void set_134_VerticalProgressBar_TotalQuestionsAnswered(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.VerticalProgressBar inst = (global::QuadeLia.Views.Controls.VerticalProgressBar)instance;
            double typedValue = (double)Value;
            inst.TotalQuestionsAnswered = typedValue;
        }
        private object get_135_VerticalProgressBar_DifficultyLabel(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).DifficultyLabel;
        }
        private void set_135_VerticalProgressBar_DifficultyLabel(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.VerticalProgressBar inst = (global::QuadeLia.Views.Controls.VerticalProgressBar)instance;
            string typedValue = (string)Value;
            inst.DifficultyLabel = typedValue;
        }
        private object get_136_VerticalProgressBar_TrackColor(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).TrackColor;
        }
        private void set_136_VerticalProgressBar_TrackColor(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.VerticalProgressBar inst = (global::QuadeLia.Views.Controls.VerticalProgressBar)instance;
            global::Microsoft.UI.Xaml.Media.Brush typedValue = (global::Microsoft.UI.Xaml.Media.Brush)Value;
            inst.TrackColor = typedValue;
        }
        private object get_137_VerticalProgressBar_CorrectColor(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).CorrectColor;
        }
        private void set_137_VerticalProgressBar_CorrectColor(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.VerticalProgressBar inst = (global::QuadeLia.Views.Controls.VerticalProgressBar)instance;
            global::Microsoft.UI.Xaml.Media.Brush typedValue = (global::Microsoft.UI.Xaml.Media.Brush)Value;
            inst.CorrectColor = typedValue;
        }
        private object get_138_VerticalProgressBar_IncorrectColor(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).IncorrectColor;
        }
        private void set_138_VerticalProgressBar_IncorrectColor(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.VerticalProgressBar inst = (global::QuadeLia.Views.Controls.VerticalProgressBar)instance;
            global::Microsoft.UI.Xaml.Media.Brush typedValue = (global::Microsoft.UI.Xaml.Media.Brush)Value;
            inst.IncorrectColor = typedValue;
        }
        private object get_139_VerticalProgressBar_TotalProgress(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).TotalProgress;
        }
        private object get_140_VerticalProgressBar_IncorrectProgress(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).IncorrectProgress;
        }
        private object get_141_VerticalProgressBar_CorrectProgress(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).CorrectProgress;
        }
        private object get_142_VerticalProgressBar_HasQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.VerticalProgressBar)instance).HasQuestions;
        }
        private object get_143_MultiDifficultyProgressBarStack_EasyQuestionsCorrect(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).EasyQuestionsCorrect;
        }
        private void set_143_MultiDifficultyProgressBarStack_EasyQuestionsCorrect(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack inst = (global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance;
            double typedValue = (double)Value;
            inst.EasyQuestionsCorrect = typedValue;
        }
        private object get_144_MultiDifficultyProgressBarStack_EasyQuestionsIncorrect(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).EasyQuestionsIncorrect;
        }
        private void set_144_MultiDifficultyProgressBarStack_EasyQuestionsIncorrect(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack inst = (global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance;
            double typedValue = (double)Value;
            inst.EasyQuestionsIncorrect = typedValue;
        }
        private object get_145_MultiDifficultyProgressBarStack_ModerateQuestionsCorrect(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).ModerateQuestionsCorrect;
        }
        private void set_145_MultiDifficultyProgressBarStack_ModerateQuestionsCorrect(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack inst = (global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance;
            double typedValue = (double)Value;
            inst.ModerateQuestionsCorrect = typedValue;
        }
        private object get_146_MultiDifficultyProgressBarStack_ModerateQuestionsIncorrect(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).ModerateQuestionsIncorrect;
        }
        private void set_146_MultiDifficultyProgressBarStack_ModerateQuestionsIncorrect(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack inst = (global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance;
            double typedValue = (double)Value;
            inst.ModerateQuestionsIncorrect = typedValue;
        }
        private object get_147_MultiDifficultyProgressBarStack_HardQuestionsCorrect(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).HardQuestionsCorrect;
        }
        private void set_147_MultiDifficultyProgressBarStack_HardQuestionsCorrect(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack inst = (global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance;
            double typedValue = (double)Value;
            inst.HardQuestionsCorrect = typedValue;
        }
        private object get_148_MultiDifficultyProgressBarStack_HardQuestionsIncorrect(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).HardQuestionsIncorrect;
        }
        private void set_148_MultiDifficultyProgressBarStack_HardQuestionsIncorrect(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack inst = (global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance;
            double typedValue = (double)Value;
            inst.HardQuestionsIncorrect = typedValue;
        }
        private object get_149_MultiDifficultyProgressBarStack_VeryHardQuestionsCorrect(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).VeryHardQuestionsCorrect;
        }
        private void set_149_MultiDifficultyProgressBarStack_VeryHardQuestionsCorrect(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack inst = (global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance;
            double typedValue = (double)Value;
            inst.VeryHardQuestionsCorrect = typedValue;
        }
        private object get_150_MultiDifficultyProgressBarStack_VeryHardQuestionsIncorrect(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).VeryHardQuestionsIncorrect;
        }
        private void set_150_MultiDifficultyProgressBarStack_VeryHardQuestionsIncorrect(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack inst = (global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance;
            double typedValue = (double)Value;
            inst.VeryHardQuestionsIncorrect = typedValue;
        }
        private object get_151_MultiDifficultyProgressBarStack_TotalQuestionsAnswered(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).TotalQuestionsAnswered;
        }
        private void set_151_MultiDifficultyProgressBarStack_TotalQuestionsAnswered(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack inst = (global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance;
            double typedValue = (double)Value;
            inst.TotalQuestionsAnswered = typedValue;
        }
        private object get_152_MultiDifficultyProgressBarStack_TotalCorrectQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).TotalCorrectQuestions;
        }
        private object get_153_MultiDifficultyProgressBarStack_TotalIncorrectQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).TotalIncorrectQuestions;
        }
        private object get_154_MultiDifficultyProgressBarStack_OverallAccuracy(object instance)
        {
            return ((global::QuadeLia.Views.Controls.MultiDifficultyProgressBarStack)instance).OverallAccuracy;
        }
        private object get_155_NavigationBar_Title(object instance)
        {
            return ((global::QuadeLia.Views.Controls.NavigationBar)instance).Title;
        }
        private void set_155_NavigationBar_Title(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.NavigationBar inst = (global::QuadeLia.Views.Controls.NavigationBar)instance;
            string typedValue = (string)Value;
            inst.Title = typedValue;
        }
        private object get_156_NavigationBar_IsLeftButtonVisible(object instance)
        {
            return ((global::QuadeLia.Views.Controls.NavigationBar)instance).IsLeftButtonVisible;
        }
        private void set_156_NavigationBar_IsLeftButtonVisible(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.NavigationBar inst = (global::QuadeLia.Views.Controls.NavigationBar)instance;
            bool typedValue = (bool)Value;
            inst.IsLeftButtonVisible = typedValue;
        }
        private object get_157_NavigationBar_LeftButtonText(object instance)
        {
            return ((global::QuadeLia.Views.Controls.NavigationBar)instance).LeftButtonText;
        }
        private void set_157_NavigationBar_LeftButtonText(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.NavigationBar inst = (global::QuadeLia.Views.Controls.NavigationBar)instance;
            string typedValue = (string)Value;
            inst.LeftButtonText = typedValue;
        }
        private object get_158_NavigationBar_LeftButtonCommand(object instance)
        {
            return ((global::QuadeLia.Views.Controls.NavigationBar)instance).LeftButtonCommand;
        }
        private void set_158_NavigationBar_LeftButtonCommand(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.NavigationBar inst = (global::QuadeLia.Views.Controls.NavigationBar)instance;
            global::System.Windows.Input.ICommand typedValue = (global::System.Windows.Input.ICommand)Value;
            inst.LeftButtonCommand = typedValue;
        }
        private object get_159_NavigationBar_IsRightButtonVisible(object instance)
        {
            return ((global::QuadeLia.Views.Controls.NavigationBar)instance).IsRightButtonVisible;
        }
        private void set_159_NavigationBar_IsRightButtonVisible(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.NavigationBar inst = (global::QuadeLia.Views.Controls.NavigationBar)instance;
            bool typedValue = (bool)Value;
            inst.IsRightButtonVisible = typedValue;
        }
        private object get_160_NavigationBar_RightButtonText(object instance)
        {
            return ((global::QuadeLia.Views.Controls.NavigationBar)instance).RightButtonText;
        }
        private void set_160_NavigationBar_RightButtonText(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.NavigationBar inst = (global::QuadeLia.Views.Controls.NavigationBar)instance;
            string typedValue = (string)Value;
            inst.RightButtonText = typedValue;
        }
        private object get_161_NavigationBar_RightButtonCommand(object instance)
        {
            return ((global::QuadeLia.Views.Controls.NavigationBar)instance).RightButtonCommand;
        }
        private void set_161_NavigationBar_RightButtonCommand(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.NavigationBar inst = (global::QuadeLia.Views.Controls.NavigationBar)instance;
            global::System.Windows.Input.ICommand typedValue = (global::System.Windows.Input.ICommand)Value;
            inst.RightButtonCommand = typedValue;
        }
        private object get_162_SingleDifficultyProgressBar_CorrectQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance).CorrectQuestions;
        }
        private void set_162_SingleDifficultyProgressBar_CorrectQuestions(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.SingleDifficultyProgressBar inst = (global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance;
            double typedValue = (double)Value;
            inst.CorrectQuestions = typedValue;
        }
        private object get_163_SingleDifficultyProgressBar_IncorrectQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance).IncorrectQuestions;
        }
        private void set_163_SingleDifficultyProgressBar_IncorrectQuestions(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.SingleDifficultyProgressBar inst = (global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance;
            double typedValue = (double)Value;
            inst.IncorrectQuestions = typedValue;
        }
        private object get_164_SingleDifficultyProgressBar_TotalQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance).TotalQuestions;
        }
        private void set_164_SingleDifficultyProgressBar_TotalQuestions(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.SingleDifficultyProgressBar inst = (global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance;
            double typedValue = (double)Value;
            inst.TotalQuestions = typedValue;
        }
        private object get_165_SingleDifficultyProgressBar_DifficultyTitle(object instance)
        {
            return ((global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance).DifficultyTitle;
        }
        private void set_165_SingleDifficultyProgressBar_DifficultyTitle(object instance, object Value)
        {
            global::QuadeLia.Views.Controls.SingleDifficultyProgressBar inst = (global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance;
            string typedValue = (string)Value;
            inst.DifficultyTitle = typedValue;
        }
        private object get_166_SingleDifficultyProgressBar_TotalAnswered(object instance)
        {
            return ((global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance).TotalAnswered;
        }
        private object get_167_SingleDifficultyProgressBar_Accuracy(object instance)
        {
            return ((global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance).Accuracy;
        }
        private object get_168_SingleDifficultyProgressBar_UnansweredQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance).UnansweredQuestions;
        }
        private object get_169_SingleDifficultyProgressBar_HasAnsweredQuestions(object instance)
        {
            return ((global::QuadeLia.Views.Controls.SingleDifficultyProgressBar)instance).HasAnsweredQuestions;
        }
        private object get_170_Thickness_Left(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Thickness)instance).Left;
        }
        private void set_170_Thickness_Left(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Thickness inst = (global::Microsoft.UI.Xaml.Thickness)instance;
            double typedValue = (double)Value;
            inst.Left = typedValue;
        }
        private object get_171_Thickness_Top(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Thickness)instance).Top;
        }
        private void set_171_Thickness_Top(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Thickness inst = (global::Microsoft.UI.Xaml.Thickness)instance;
            double typedValue = (double)Value;
            inst.Top = typedValue;
        }
        private object get_172_Thickness_Right(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Thickness)instance).Right;
        }
        private void set_172_Thickness_Right(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Thickness inst = (global::Microsoft.UI.Xaml.Thickness)instance;
            double typedValue = (double)Value;
            inst.Right = typedValue;
        }
        private object get_173_Thickness_Bottom(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Thickness)instance).Bottom;
        }
        private void set_173_Thickness_Bottom(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Thickness inst = (global::Microsoft.UI.Xaml.Thickness)instance;
            double typedValue = (double)Value;
            inst.Bottom = typedValue;
        }
        private object get_174_DynamicWrapPanel_Orientation(object instance)
        {
            return ((global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel)instance).Orientation;
        }
        private void set_174_DynamicWrapPanel_Orientation(object instance, object Value)
        {
            global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel inst = (global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel)instance;
            global::Microsoft.UI.Xaml.Controls.Orientation typedValue = (global::Microsoft.UI.Xaml.Controls.Orientation)Value;
            inst.Orientation = typedValue;
        }
        private object get_175_DynamicWrapPanel_MaximumRowsOrColumns(object instance)
        {
            return ((global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel)instance).MaximumRowsOrColumns;
        }
        private void set_175_DynamicWrapPanel_MaximumRowsOrColumns(object instance, object Value)
        {
            global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel inst = (global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel)instance;
            int typedValue = (int)Value;
            inst.MaximumRowsOrColumns = typedValue;
        }
        private object get_176_DynamicWrapPanel_RowSpacing(object instance)
        {
            return ((global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel)instance).RowSpacing;
        }
        private void set_176_DynamicWrapPanel_RowSpacing(object instance, object Value)
        {
            global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel inst = (global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel)instance;
            double typedValue = (double)Value;
            inst.RowSpacing = typedValue;
        }
        private object get_177_DynamicWrapPanel_ItemWidth(object instance)
        {
            return ((global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel)instance).ItemWidth;
        }
        private void set_177_DynamicWrapPanel_ItemWidth(object instance, object Value)
        {
            global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel inst = (global::QuadeLia.Views.UserProgress.Panels.DynamicWrapPanel)instance;
            double typedValue = (double)Value;
            inst.ItemWidth = typedValue;
        }
        private object get_178_RadialGradientBrush_GradientStops(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientStops;
        }
        private object get_179_RadialGradientBrush_Center(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).Center;
        }
        private void set_179_RadialGradientBrush_Center(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Media.RadialGradientBrush inst = (global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance;
            global::Windows.Foundation.Point typedValue = (global::Windows.Foundation.Point)Value;
            inst.Center = typedValue;
        }
        private object get_180_RadialGradientBrush_GradientOrigin(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientOrigin;
        }
        private void set_180_RadialGradientBrush_GradientOrigin(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Media.RadialGradientBrush inst = (global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance;
            global::Windows.Foundation.Point typedValue = (global::Windows.Foundation.Point)Value;
            inst.GradientOrigin = typedValue;
        }
        private object get_181_RadialGradientBrush_InterpolationSpace(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).InterpolationSpace;
        }
        private void set_181_RadialGradientBrush_InterpolationSpace(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Media.RadialGradientBrush inst = (global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance;
            global::Microsoft.UI.Composition.CompositionColorSpace typedValue = (global::Microsoft.UI.Composition.CompositionColorSpace)Value;
            inst.InterpolationSpace = typedValue;
        }
        private object get_182_RadialGradientBrush_MappingMode(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).MappingMode;
        }
        private void set_182_RadialGradientBrush_MappingMode(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Media.RadialGradientBrush inst = (global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance;
            global::Microsoft.UI.Xaml.Media.BrushMappingMode typedValue = (global::Microsoft.UI.Xaml.Media.BrushMappingMode)Value;
            inst.MappingMode = typedValue;
        }
        private object get_183_RadialGradientBrush_RadiusX(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusX;
        }
        private void set_183_RadialGradientBrush_RadiusX(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Media.RadialGradientBrush inst = (global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance;
            double typedValue = (double)Value;
            inst.RadiusX = typedValue;
        }
        private object get_184_RadialGradientBrush_RadiusY(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusY;
        }
        private void set_184_RadialGradientBrush_RadiusY(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Media.RadialGradientBrush inst = (global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance;
            double typedValue = (double)Value;
            inst.RadiusY = typedValue;
        }
        private object get_185_RadialGradientBrush_SpreadMethod(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).SpreadMethod;
        }
        private void set_185_RadialGradientBrush_SpreadMethod(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Media.RadialGradientBrush inst = (global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance;
            global::Microsoft.UI.Xaml.Media.GradientSpreadMethod typedValue = (global::Microsoft.UI.Xaml.Media.GradientSpreadMethod)Value;
            inst.SpreadMethod = typedValue;
        }
        private object get_186_FlashcardSelectionCellView_FlashcardCellOption(object instance)
        {
            return ((global::QuadeLia.Views.FlashcardSelectionCellView)instance).FlashcardCellOption;
        }
        private void set_186_FlashcardSelectionCellView_FlashcardCellOption(object instance, object Value)
        {
            global::QuadeLia.Views.FlashcardSelectionCellView inst = (global::QuadeLia.Views.FlashcardSelectionCellView)instance;
            global::QuadeLia.Models.FlashcardCellOption typedValue = (global::QuadeLia.Models.FlashcardCellOption)Value;
            inst.FlashcardCellOption = typedValue;
        }
        private object get_187_OnboardingAccountPromptView_IsAuthenticationGateMode(object instance)
        {
            return ((global::QuadeLia.Views.OnboardingAccountPromptView)instance).IsAuthenticationGateMode;
        }
        private void set_187_OnboardingAccountPromptView_IsAuthenticationGateMode(object instance, object Value)
        {
            global::QuadeLia.Views.OnboardingAccountPromptView inst = (global::QuadeLia.Views.OnboardingAccountPromptView)instance;
            bool typedValue = (bool)Value;
            inst.IsAuthenticationGateMode = typedValue;
        }
        private object get_188_WebView2_CanGoBack(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CanGoBack;
        }
        private void set_188_WebView2_CanGoBack(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Controls.WebView2 inst = (global::Microsoft.UI.Xaml.Controls.WebView2)instance;
            bool typedValue = (bool)Value;
            inst.CanGoBack = typedValue;
        }
        private object get_189_WebView2_CanGoForward(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CanGoForward;
        }
        private void set_189_WebView2_CanGoForward(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Controls.WebView2 inst = (global::Microsoft.UI.Xaml.Controls.WebView2)instance;
            bool typedValue = (bool)Value;
            inst.CanGoForward = typedValue;
        }
        private object get_190_WebView2_CoreWebView2(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CoreWebView2;
        }
        private object get_191_WebView2_DefaultBackgroundColor(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).DefaultBackgroundColor;
        }
        private void set_191_WebView2_DefaultBackgroundColor(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Controls.WebView2 inst = (global::Microsoft.UI.Xaml.Controls.WebView2)instance;
            global::Windows.UI.Color typedValue = (global::Windows.UI.Color)Value;
            inst.DefaultBackgroundColor = typedValue;
        }
        private object get_192_WebView2_Source(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).Source;
        }
        private void set_192_WebView2_Source(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Controls.WebView2 inst = (global::Microsoft.UI.Xaml.Controls.WebView2)instance;
            global::System.Uri typedValue = (global::System.Uri)Value;
            inst.Source = typedValue;
        }
        private object get_193_OnboardingUserAgreementView_IsReadOnly(object instance)
        {
            return ((global::QuadeLia.Views.OnboardingUserAgreementView)instance).IsReadOnly;
        }
        private void set_193_OnboardingUserAgreementView_IsReadOnly(object instance, object Value)
        {
            global::QuadeLia.Views.OnboardingUserAgreementView inst = (global::QuadeLia.Views.OnboardingUserAgreementView)instance;
            bool typedValue = (bool)Value;
            inst.IsReadOnly = typedValue;
        }
        private object get_194_OnboardingUserAgreementView_InitialTab(object instance)
        {
            return ((global::QuadeLia.Views.OnboardingUserAgreementView)instance).InitialTab;
        }
        private void set_194_OnboardingUserAgreementView_InitialTab(object instance, object Value)
        {
            global::QuadeLia.Views.OnboardingUserAgreementView inst = (global::QuadeLia.Views.OnboardingUserAgreementView)instance;
            string typedValue = (string)Value;
            inst.InitialTab = typedValue;
        }
        private object get_195_AnswerCellControl_AnswerText(object instance)
        {
            return ((global::QuadeLia.Views.AnswerCellControl)instance).AnswerText;
        }
    }
}

#pragma warning restore 1591
