/*
 * Stores and returns the session user's font size and primary hue, held on their Users row. Saving
 * changes only the values supplied and keeps stored ones otherwise, and reading returns both as
 * JSON with null where nothing is stored.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Web.Mvc;

namespace InstaVibe.Controllers
{
    public class ThemeController : Controller
    {
        /// <summary>
        /// Read from the "InstaVibe" connection string entry when the controller instance is
        /// constructed.
        /// </summary>
        private string conStr = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString;

        // ✅ Save user theme
        [HttpPost]
        public ActionResult SaveUserTheme(string fontSize, int? primaryHue)
        {
            if (Session["UserId"] == null)
                return Json(new { success = false });
            int userId = Convert.ToInt32(Session["UserId"]);
            using (SqlConnection con = new SqlConnection(conStr))
            {
                con.Open();
                // The CASE keeps the stored FontSize when the argument is null or only spaces, so
                // fontSize "  " changes nothing. ISNULL keeps PrimaryHue when no hue was sent.
                SqlCommand cmd = new SqlCommand(@"
            UPDATE Users 
            SET 
                FontSize = CASE WHEN @FontSize IS NOT NULL AND LTRIM(RTRIM(@FontSize)) <> '' THEN @FontSize ELSE FontSize END,
                PrimaryHue = ISNULL(@PrimaryHue, PrimaryHue)
            WHERE user_id = @UserId", con);

                // Nulls are sent as DBNull because a parameter whose value is a C# null is not
                // sent at all, and the query would then fail for a missing parameter.
                cmd.Parameters.AddWithValue("@FontSize", fontSize ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@PrimaryHue", primaryHue ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@UserId", userId);
                cmd.ExecuteNonQuery();
            }
            return Json(new { success = true });
        }


        // ✅ Get user theme
        [HttpGet]
        public ActionResult GetUserTheme()
        {
            // Session डेटा मिळवणे
            int userId = Convert.ToInt32(Session["UserId"]);
            // These stay null when no row matches. There is no session check here, so a missing
            // session reads user 0.
            string fontSize = null;
            int? primaryHue = null;

            using (SqlConnection con = new SqlConnection(conStr))
            {
                con.Open();
                SqlCommand cmd = new SqlCommand("SELECT FontSize, PrimaryHue FROM Users WHERE user_id = @UserId", con);
                cmd.Parameters.AddWithValue("@UserId", userId);

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        // The as cast turns a NULL FontSize, which arrives as DBNull, into null.
                        fontSize = dr["FontSize"] as string;

                        // PrimaryHue जर DB मध्ये null असेल, तर null राहू दे
                        primaryHue = (dr["PrimaryHue"] == DBNull.Value) ? (int?)null : Convert.ToInt32(dr["PrimaryHue"]);
                    }
                }
            }

            // JavaScript ला डेटा पाठवणे
            return Json(new
            {
                fontSize = fontSize,
                primaryHue = primaryHue
            }, JsonRequestBehavior.AllowGet);
        }
    }
}
