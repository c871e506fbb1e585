/*
 * Carries one post's media, caption and date together with its author's username and profile
 * image.
 */
using System;

namespace InstaVibe.Models
{
    public class PostModel
    {
        public int PostId { get; set; }
        public string MediaUrl { get; set; }
        public string Caption { get; set; }
        public DateTime PostDate { get; set; }
        public string Username { get; set; }
        public string ProfileImage { get; set; }
    }
}
