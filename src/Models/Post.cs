using System;
using System.Collections.Generic;
using System.Web;
using instavibe.Models;





namespace InstaVibe.Models
{
    public class Post
    {
        public int PostId { get; set; }
        public int UserId { get; set; }
        public string Caption { get; set; }
        public string MediaUrl { get; set; }
        /// <summary>
        /// Filled only when a multipart form binds to this model.
        /// </summary>
        public HttpPostedFileBase UploadedFile { get; set; } // For file uploads
        public DateTime CreatedAt { get; set; }

        // For view purposes
        public string UserProfilePic { get; set; }
        public string Username { get; set; }
        public bool IsLikedByCurrentUser { get; set; }
        public int LikeCount { get; set; } // Total number of likes
        public string TopLiker { get; set; } // Username of a top liker
        public string TopLikerProfilePic { get; set; } // Profile picture of the top liker
        /// <summary>
        /// No initializer, so this is null unless set; check before iterating.
        /// </summary>
        public List<Like> Likes { get; set; } // List of users who liked the post
        public bool Accepted {  get; set; }
        public bool IsDeleted {get; set; }
        public string UserType {  get; set; }
    }




}
