using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;
using System.Web.Mvc;
using InstaVibe.Models;

namespace InstaVibe.Controllers
{
    /// <summary>
    /// Serves the explore page. It has no authorization check of its own.
    /// </summary>
    public class ExploreController : Controller
    {
        // This action maps to the URL: /Explore/Index
        public ActionResult Index()
        {
            // Call your existing helper function
            List<Post> posts = DatabaseHelper.GetExplorePosts();

            // Pass data to the View
            return View(posts);
        }
    }
}
