/*
 * Gathers what one user's profile page shows: name, picture, department, posts with their count,
 * follower and following counts, and three flags about the viewer's relation to that user.
 */
using System.Collections.Generic;

namespace InstaVibe.Models
{
    public class SelfProfileModel
    {
        public int UserId { get; set; }
        public string FullName { get; set; }
        public string ProfileImage { get; set; }
        public string Department { get; set; }
        public List<PostModel> Posts { get; set; }
        public int PostsCount { get; set; }
        public int FollowersCount { get; set; }
        public int FollowingCount { get; set; }
        public bool IsFollowing { get; set; }
        public bool HasSentRequest { get; set; }
        public bool IsCurrentUser { get; set; }
    }
}
