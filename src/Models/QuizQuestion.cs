/*
 * Holds one multiple-choice question: its text, four option texts, which option is correct, and a
 * difficulty level, all as strings.
 */
namespace InstaVibe.Models
{
    public class QuizQuestion
    {
        public int QuestionID { get; set; }
        public string QuestionText { get; set; }
        public string OptionA { get; set; }
        public string OptionB { get; set; }
        public string OptionC { get; set; }
        public string OptionD { get; set; }
        public string CorrectOption { get; set; }
        public string DifficultyLevel { get; set; }
    }
}
