/*
 * Reads product lists and a non-Odin user's funds view by stored procedure, on a connection string
 * the caller supplies, and returns the first table of each result. Also exposes one Boolean
 * setting from appSettings.
 */
using System;
using System.Configuration;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.TradingBL
{
    public static class Reports
    {
        // Products that funds can be moved from, for a user type ("non_odinuser" leaves Trading out).
        public static DataTable GetProducts(string connectionString, string userType)
        {
            return DatabaseFactory.CreateDatabase(connectionString, true).ExecuteDataSet("stp_GetFromProductMaster", userType).Tables[0];
        }

        public static DataTable GetWithdrawProducts(string connectionString, string userType)
        {
            return DatabaseFactory.CreateDatabase(connectionString, true).ExecuteDataSet("stp_PGGetWithdrawProductMaster", userType).Tables[0];
        }

        public static DataTable GetNonOdinUserFundsView(string connectionString, string clientId, string groupId)
        {
            return DatabaseFactory.CreateDatabase(connectionString, true).ExecuteDataSet("stp_PGGetNonOdinUserFundsView", clientId, groupId).Tables[0];
        }
    }

    public static class MFConfigManager
    {
        public static bool IS_ONLY_RTA_DIRECT_TRANSFER_MODE
        {
            // A missing key gives false, since Convert.ToBoolean returns false for null.
            get { return Convert.ToBoolean(ConfigurationManager.AppSettings["IS_ONLY_RTA_DIRECT_TRANSFER_MODE"]); }
        }
    }
}
