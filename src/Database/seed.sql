-- InstaVibe seed data (MariaDB); safe to load more than once. Load after schema.sql.

-- Super admin for /Admin, password admin123 (Admin.Index checks it against this System.Web.Helpers.Crypto hash).
INSERT INTO Admins (username, password)
SELECT 'admin', 'AHuFtddOJ+qMgvf8siw9fcSW78H9y5IX+YroF3/5IOjt9kBl/j93XIASxhO1IJokEA==' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM Admins WHERE username = 'admin');

-- Quiz questions read by Chat.GetQuizQuestions (up to 5 random per DifficultyLevel); CorrectOption is the option letter.
INSERT IGNORE INTO QuizQuestions (QuestionID, QuestionText, OptionA, OptionB, OptionC, OptionD, CorrectOption, DifficultyLevel) VALUES
(1, 'How many days are there in a week?', '5', '6', '7', '8', 'C', 'Easy'),
(2, 'What colour do you get by mixing blue and yellow?', 'Green', 'Purple', 'Orange', 'Brown', 'A', 'Easy'),
(3, 'Which planet do we live on?', 'Mars', 'Earth', 'Venus', 'Jupiter', 'B', 'Easy'),
(4, 'How many sides does a triangle have?', '2', '4', '5', '3', 'D', 'Easy'),
(5, 'Which animal is known as the King of the Jungle?', 'Elephant', 'Tiger', 'Lion', 'Bear', 'C', 'Easy'),
(6, 'What is 10 + 5?', '15', '12', '20', '105', 'A', 'Easy'),
(7, 'What is the capital of France?', 'Berlin', 'Madrid', 'Rome', 'Paris', 'D', 'Medium'),
(8, 'What is the chemical symbol for water?', 'O2', 'H2O', 'CO2', 'NaCl', 'B', 'Medium'),
(9, 'Which is the largest ocean on Earth?', 'Atlantic', 'Indian', 'Pacific', 'Arctic', 'C', 'Medium'),
(10, 'How many continents are there?', '7', '5', '6', '8', 'A', 'Medium'),
(11, 'Which gas do plants absorb from the air?', 'Oxygen', 'Nitrogen', 'Hydrogen', 'Carbon dioxide', 'D', 'Medium'),
(12, 'What is 12 x 12?', '124', '144', '132', '154', 'B', 'Medium'),
(13, 'What is the chemical symbol for gold?', 'Ag', 'Gd', 'Au', 'Go', 'C', 'Hard'),
(14, 'Who proposed the theory of general relativity?', 'Albert Einstein', 'Isaac Newton', 'Niels Bohr', 'Galileo Galilei', 'A', 'Hard'),
(15, 'What is the smallest prime number?', '0', '1', '3', '2', 'D', 'Hard'),
(16, 'How many bones are in the adult human body?', '196', '206', '216', '226', 'B', 'Hard'),
(17, 'What is the square root of 169?', '12', '14', '13', '17', 'C', 'Hard'),
(18, 'Which planet has the most known moons?', 'Saturn', 'Earth', 'Mars', 'Mercury', 'A', 'Hard');
