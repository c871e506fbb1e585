-- InstaVibe schema for MariaDB 10.11 (stands in for the SQL Server database the code's T-SQL was written for).
-- Names are the ones the code uses; the server runs with lower_case_table_names=1 (Users = users).
-- Safe to apply again: every object is created only if missing. Load with: mariadb <db> < schema.sql

CREATE TABLE IF NOT EXISTS Users (
  user_id INT AUTO_INCREMENT PRIMARY KEY,
  username VARCHAR(50) NOT NULL,
  fullname VARCHAR(100) NULL,
  email VARCHAR(100) NOT NULL,
  password VARCHAR(100) NOT NULL,
  registration_no VARCHAR(50) NULL,
  department VARCHAR(100) NULL,
  profile_picture VARCHAR(400) NULL,
  user_type VARCHAR(20) NULL,
  joining_year INT NULL,
  IsApproved TINYINT(1) NOT NULL DEFAULT 0,
  is_online TINYINT(1) NOT NULL DEFAULT 0,
  ResetToken VARCHAR(64) NULL,
  FontSize VARCHAR(20) NULL,
  PrimaryHue INT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Admins (
  admin_id INT AUTO_INCREMENT PRIMARY KEY,
  username VARCHAR(50) NOT NULL,
  password VARCHAR(100) NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS SubAdmins (
  sub_admin_id INT AUTO_INCREMENT PRIMARY KEY,
  username VARCHAR(50) NOT NULL,
  email VARCHAR(100) NULL,
  password VARCHAR(100) NOT NULL,
  role VARCHAR(100) NULL,
  created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Staffs (
  staff_id INT AUTO_INCREMENT PRIMARY KEY,
  username VARCHAR(50) NOT NULL,
  email VARCHAR(100) NOT NULL,
  password VARCHAR(100) NOT NULL,
  assigned_roles VARCHAR(100) NULL,
  created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS AdminNotifications (
  notification_id INT AUTO_INCREMENT PRIMARY KEY,
  message VARCHAR(500) NOT NULL,
  is_read TINYINT(1) NOT NULL DEFAULT 0,
  created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS StaffNotifications (
  notification_id INT AUTO_INCREMENT PRIMARY KEY,
  staff_id INT NOT NULL,
  message VARCHAR(500) NOT NULL,
  is_read TINYINT(1) NOT NULL DEFAULT 0,
  created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

-- Create inserts Accepted=0, IsDeleted=0, isAvailable=1; the feed shows IsDeleted=0, the admin queue Accepted=0 AND IsDeleted=0.
CREATE TABLE IF NOT EXISTS Posts (
  post_id INT AUTO_INCREMENT PRIMARY KEY,
  user_id INT NOT NULL,
  caption VARCHAR(2200) NULL,
  media_url VARCHAR(400) NULL,
  created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  Accepted TINYINT(1) NOT NULL DEFAULT 0,
  IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  isAvailable TINYINT(1) NOT NULL DEFAULT 1
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Likes (
  like_id INT AUTO_INCREMENT PRIMARY KEY,
  post_id INT NOT NULL,
  user_id INT NOT NULL,
  liked_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Comments (
  comment_id INT AUTO_INCREMENT PRIMARY KEY,
  post_id INT NOT NULL,
  user_id INT NOT NULL,
  comment_text VARCHAR(1000) NOT NULL,
  created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

-- Home.ReportPost writes (post_id, reason, reported_at); Admin.DeleteUser reads reported_user_id and reported_by_user_id.
CREATE TABLE IF NOT EXISTS Reports (
  report_id INT AUTO_INCREMENT PRIMARY KEY,
  post_id INT NOT NULL,
  reported_user_id INT NULL,
  reported_by_user_id INT NULL,
  reason VARCHAR(500) NULL,
  reported_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Notifications (
  notification_id INT AUTO_INCREMENT PRIMARY KEY,
  sender_user_id INT NOT NULL,
  receiver_user_id INT NOT NULL,
  type VARCHAR(30) NOT NULL,
  message VARCHAR(1000) NOT NULL,
  is_read TINYINT(1) NOT NULL DEFAULT 0,
  created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS FriendRequests (
  request_id INT AUTO_INCREMENT PRIMARY KEY,
  from_user_id INT NOT NULL,
  to_user_id INT NOT NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'Pending'
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS followers (
  follower_user_id INT NOT NULL,
  following_user_id INT NOT NULL,
  PRIMARY KEY (follower_user_id, following_user_id)
) DEFAULT CHARSET=utf8mb4;

-- sender_id may be NULL: Chat.SendScheduledMessages inserts a message without a sender.
CREATE TABLE IF NOT EXISTS Messages (
  message_id INT AUTO_INCREMENT PRIMARY KEY,
  sender_id INT NULL,
  receiver_id INT NOT NULL,
  message_text TEXT NULL,
  media_url VARCHAR(400) NULL,
  sent_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  is_read TINYINT(1) NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS ScheduledMessages (
  message_id INT AUTO_INCREMENT PRIMARY KEY,
  sender_id INT NOT NULL,
  receiver_id INT NOT NULL,
  message_text TEXT NOT NULL,
  scheduled_time DATETIME(6) NOT NULL,
  is_sent TINYINT(1) NOT NULL DEFAULT 0,
  created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS alumni_profiles (
  user_id INT NOT NULL PRIMARY KEY,
  job_title VARCHAR(100) NULL,
  company_name VARCHAR(100) NULL,
  achievements VARCHAR(2000) NULL,
  cv_url VARCHAR(400) NULL,
  graduation_year VARCHAR(10) NULL,
  linkedin_url VARCHAR(400) NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Opportunities (
  opportunity_id INT AUTO_INCREMENT PRIMARY KEY,
  user_id INT NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Notes (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Title VARCHAR(200) NULL,
  CourseCode VARCHAR(50) NULL,
  Subject VARCHAR(100) NULL,
  Semester VARCHAR(50) NULL,
  FilePath VARCHAR(400) NOT NULL,
  UploadedBy INT NOT NULL,
  UploadedAt DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

-- CorrectOption holds the letter of the right option: 'A', 'B', 'C' or 'D'.
CREATE TABLE IF NOT EXISTS QuizQuestions (
  QuestionID INT AUTO_INCREMENT PRIMARY KEY,
  QuestionText VARCHAR(500) NOT NULL,
  OptionA VARCHAR(200) NOT NULL,
  OptionB VARCHAR(200) NOT NULL,
  OptionC VARCHAR(200) NOT NULL,
  OptionD VARCHAR(200) NOT NULL,
  CorrectOption VARCHAR(1) NOT NULL,
  DifficultyLevel VARCHAR(10) NOT NULL
) DEFAULT CHARSET=utf8mb4;

-- Complaints already holds every column Complaint.EnsureComplaintSchema adds (same types and defaults),
-- and the two tables it creates are created here the same way, so it finds nothing to do.
CREATE TABLE IF NOT EXISTS Complaints (
  complaint_id INT AUTO_INCREMENT PRIMARY KEY,
  category VARCHAR(100) NOT NULL,
  message VARCHAR(1000) NOT NULL,
  ip_hash VARCHAR(64) NOT NULL,
  student_name VARCHAR(100) NULL,
  user_id INT NULL,
  status VARCHAR(30) NULL DEFAULT 'Submitted',
  submitted_at DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS ComplaintAttachments (
  attachment_id INT AUTO_INCREMENT PRIMARY KEY,
  complaint_id INT NOT NULL,
  file_url VARCHAR(400) NOT NULL,
  mime_type VARCHAR(100) NULL,
  created_at DATETIME(6) DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS ComplaintMessages (
  message_id INT AUTO_INCREMENT PRIMARY KEY,
  complaint_id INT NOT NULL,
  sender VARCHAR(20) NOT NULL,
  message VARCHAR(1000) NOT NULL,
  is_read_by_student TINYINT(1) NOT NULL DEFAULT 0,
  created_at DATETIME(6) DEFAULT CURRENT_TIMESTAMP(6)
) DEFAULT CHARSET=utf8mb4;

-- SQL Server's OBJECT_ID('dbo.T','U') and COL_LENGTH('T','c') as used by ComplaintController:
-- NULL when the table/column is missing in the current database, a number otherwise. Schema prefixes are ignored.
CREATE FUNCTION IF NOT EXISTS OBJECT_ID(obj_name VARCHAR(300), obj_type VARCHAR(10)) RETURNS INT READS SQL DATA
  RETURN (SELECT 1 FROM information_schema.TABLES
          WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = SUBSTRING_INDEX(obj_name, '.', -1)
            AND (obj_type IS NULL OR obj_type <> 'U' OR TABLE_TYPE = 'BASE TABLE') LIMIT 1);

CREATE FUNCTION IF NOT EXISTS COL_LENGTH(tbl_name VARCHAR(300), col_name VARCHAR(128)) RETURNS INT READS SQL DATA
  RETURN (SELECT IFNULL(CHARACTER_OCTET_LENGTH, 1) FROM information_schema.COLUMNS
          WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = SUBSTRING_INDEX(tbl_name, '.', -1)
            AND COLUMN_NAME = col_name LIMIT 1);
