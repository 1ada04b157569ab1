/*
 * Keeps the logged-in user's profile for a web session. GetLoggedinUser returns the User cached in
 * Session; if there is none, it loads one row, builds the User and its UserInfo from that row and
 * from Web.config, parses the allowed products, and caches the result so later calls skip the
 * database. If no row is found, it returns null and caches nothing, so each later call queries
 * again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Web;
using FT.GenericBL;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace ManagingProfile
{
    /// <summary>
    /// Only OMIP comes from the user's row; GetLoggedinUser fills the other three from Web.config,
    /// so they are the same for every user.
    /// </summary>
    public class UserInfo
    {
        public string OMIP { get; set; }
        public string OMConString { get; set; }
        public string PGWDBConString { get; set; }
        public string RMSMsmqpath { get; set; }
    }

    public class User
    {
        public string UserId { get; set; }
        public string GroupId { get; set; }
        public bool OdinUser { get; set; }
        public string ManagerVersion { get; set; }
        public Dictionary<string, string> ProductsAllowed { get; set; }
        public UserInfo UserInfo { get; set; }
        public bool IsInactive { get; set; }
        public string EmailId { get; set; }
    }

    public static class SessionManager
    {
        // The user kept in Session; loaded by stp_PGGetUserDetails for Session["UserID"], Session["GroupId"] on first use.
        public static User GetLoggedinUser
        {
            get
            {
                User user = (User)HttpContext.Current.Session["LoggedinUser"];
                if (user != null)
                {
                    return user;
                }
                // Convert.ToString turns a missing session value into an empty string, so the
                // procedure receives "" rather than null.
                DataTable dtUser = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true).ExecuteDataSet("stp_PGGetUserDetails",
                    Convert.ToString(HttpContext.Current.Session["UserID"]), Convert.ToString(HttpContext.Current.Session["GroupId"])).Tables[0];
                if (dtUser.Rows.Count == 0)
                {
                    return null;
                }
                DataRow row = dtUser.Rows[0];
                user = new User
                {
                    UserId = Convert.ToString(row["sUserId"]),
                    GroupId = Convert.ToString(row["sGroupId"]),
                    OdinUser = Convert.ToBoolean(row["bOdinUser"]),
                    ManagerVersion = Convert.ToString(row["sManagerVersion"]),
                    ProductsAllowed = new Dictionary<string, string>(),
                    IsInactive = Convert.ToBoolean(row["bInactive"]),
                    EmailId = Convert.ToString(row["sEmailId"]),
                    UserInfo = new UserInfo
                    {
                        OMIP = Convert.ToString(row["sOMIP"]),
                        OMConString = ConfigurationManager.ConnectionStrings["OM"].ConnectionString,
                        PGWDBConString = ConfigurationManager.ConnectionStrings["PGWDB"].ConnectionString,
                        RMSMsmqpath = ConfigurationManager.AppSettings["RMSMsmqpath"]
                    }
                };
                // "2:Mutual Fund,3:IPO": product code and name
                foreach (string product in Convert.ToString(row["sProductsAllowed"]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each entry needs a colon, or codeAndName[1] throws. With more than one colon
                    // only the first two parts count, so "2:A:B" gives the name A. An empty or
                    // null column leaves the dictionary empty, and a repeated code keeps its last
                    // name.
                    string[] codeAndName = product.Split(':');
                    user.ProductsAllowed[codeAndName[0]] = codeAndName[1];
                }
                // The user is cached only once fully built, so an exception above leaves the
                // session without a user and the next call queries again.
                HttpContext.Current.Session["LoggedinUser"] = user;
                return user;
            }
        }
    }
}
