/*
 * Holds only an email address, as a plain property with no validation.
 */
using System.Web;

namespace InstaVibe.Models
{
    public class ForgetPasswordViewModel
    {
        public string Email { get; set; }
    }
}
