/*
 * Holds aggregate counts and scores across standard tests; only OverallAccuracy is computed.
 */
namespace QuadeLia.Services
{
    public class StandardTestStatistics
    {
        public int TotalTests { get; set; }
        public int TotalFullASTBTests { get; set; }
        public double AverageScore { get; set; }
        public double BestScore { get; set; }
        public int TotalQuestionsAnswered { get; set; }
        public int TotalCorrectAnswers { get; set; }
        
        /// <summary>
        /// A percentage from 0 to 100, and 0 when nothing was answered; 45 of 60 gives 75.
        /// </summary>
        public double OverallAccuracy => TotalQuestionsAnswered > 0 ? (double)TotalCorrectAnswers / TotalQuestionsAnswered * 100 : 0;
    }
}
