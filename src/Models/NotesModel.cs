/*
 * Holds one uploaded file's id, title, file path, subject, semester, course code, uploader id and
 * name, and upload time, with no logic of its own.
 */
using System;

namespace InstaVibe.Models
{
    public class NotesModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string FilePath { get; set; }
        public string Subject { get; set; }
        public string Semester { get; set; }
        public string CourseCode { get; set; }
        public int UploadedBy { get; set; }
        public string UploadedByName { get; set; }
        public DateTime UploadedAt { get; set; }
    }
}
