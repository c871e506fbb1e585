/*
 * Carries account fields of the Users table, plus LoginInput from the login form and two display
 * flags; each reader fills only the fields its query selects.
 */
namespace InstaVibe.Models
{
    public class User
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Plain on the way into InsertUser, which hashes it; the stored hash when read back by
        /// GetUserByEmailOrUsername.
        /// </summary>
        public string Password { get; set; }
        public string LoginInput { get; set; } // email or username typed on the login form
        public string RegistrationNo { get; set; }
        public string Department { get; set; }
        public int JoiningYear { get; set; }
        public string UserType { get; set; }
        public bool IsApproved { get; set; }
        public string ProfilePicture { get; set; }
        public bool IsOnline { get; set; }
        public bool HasUnreadMessages { get; set; }
    }
}
