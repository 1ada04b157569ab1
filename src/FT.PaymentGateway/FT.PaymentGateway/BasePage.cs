/*
 * Base class for web pages that gives them the error title from appSettings and whether the
 * session's logged-in user is marked inactive.
 */
using System.Configuration;
using ManagingProfile;

namespace FT.PaymentGateway
{
    public class BasePage : System.Web.UI.Page
    {
        public string ErrorMessageTitle
        {
            get { return ConfigurationManager.AppSettings["ErrorMessageTitle"]; }
        }

        public bool IsInactiveUser
        {
            get { return SessionManager.GetLoggedinUser.IsInactive; }
        }
    }
}
