/*
 * Plain property bags with no behaviour of their own. They cover admin listings of sub-admins,
 * posts and users, everything an alumni profile page shows, and the three fields of a
 * change-password form. Every member is an auto-property, so numbers start at zero, flags at
 * false, and strings and the list at null until the code that fills the object sets them.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace InstaVibe.Models
{
    // -------------------------------------------------------
    // SUB-ADMIN MODELS
    // -------------------------------------------------------
    public class SubAdminModel
    {
        public int SubAdminId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
    }

    public class AdminPostModel
    {
        public int PostId { get; set; }
        public int UserId { get; set; }
        public string Caption { get; set; }
        public string MediaUrl { get; set; }
        /// <summary>
        /// Accepted and IsDeleted are independent flags, so a post can be both at once; nothing in
        /// this class ties them together.
        /// </summary>
        public bool Accepted { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class AdminUserModel
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string RegistrationNo { get; set; }
    }

    // -------------------------------------------------------
    // ALUMNI PROFILE MODEL
    // -------------------------------------------------------
    public class AlumniProfileModel
    {
        public int UserId { get; set; }
        public string FullName { get; set; }
        public string ProfileImage { get; set; }
        public string Department { get; set; }
        public string Email { get; set; }
        public int FollowersCount { get; set; }
        public int FollowingCount { get; set; }
        public int PostsCount { get; set; }

        // Professional fields
        public string JobTitle { get; set; }
        public string CompanyName { get; set; }
        public string Achievements { get; set; }
        public string CvUrl { get; set; }
        /// <summary>
        /// GraduationYear is held as text, not a number, so no range is enforced here.
        /// </summary>
        public string GraduationYear { get; set; }
        public string LinkedInUrl { get; set; }

        // View-state flags
        public bool IsCurrentUser { get; set; }
        public bool IsFollowing { get; set; }
        public bool HasSentRequest { get; set; }

        /// <summary>
        /// Posts is null until assigned and is separate from PostsCount, which this class never
        /// reconciles with the list's length.
        /// </summary>
        public List<PostModel> Posts { get; set; }
    }

    // -------------------------------------------------------
    // CHANGE PASSWORD MODEL
    // -------------------------------------------------------
    public class ChangePasswordModel
    {
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
        /// <summary>
        /// No validation attributes are attached, so nothing in this class checks that
        /// RepeatNewPassword equals NewPassword.
        /// </summary>
        public string RepeatNewPassword { get; set; }
    }
}
