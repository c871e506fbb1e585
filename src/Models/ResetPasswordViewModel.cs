/*
 * Carries a password-reset form: email, reset token, and the new password entered twice.
 */
namespace InstaVibe.Models
{
    public class ResetPasswordViewModel
    {
        public string Email { get; set; }
        public string Token { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }
    }
}
