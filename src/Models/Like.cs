/*
 * Holds one like: the post id, the id of the user who liked it, and that user's record.
 */
using InstaVibe.Models;

namespace instavibe.Models
{
    public class Like
    {
        public int LikeId { get; set; }
        public int PostId { get; set; }
        public int UserId { get; set; }
        public User User { get; set; }
    }
}
