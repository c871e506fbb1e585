/*
 * Holds one post's id, poster's username, media URL and caption.
 */
using System.Web;

namespace InstaVibe.Models
{
    public class ExploreModel
    {
        public int PostId { get; set; }
        public string Username { get; set; }
        public string MediaUrl { get; set; }
        public string Caption { get; set; }
    }
}
