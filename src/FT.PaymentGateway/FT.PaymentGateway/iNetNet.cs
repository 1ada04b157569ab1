/*
 * Lookups on the PG connection string: the session id stored for a client and session type, and
 * the combined exchange periodicity table for a user and manager version.
 */
using System;
using System.Data;
using FT.GenericBL;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.iNetNet
{
    public static class CommonMethods
    {
        // The session id stored for the client.
        public static string GetSessionId(string clientId, string groupId, int sessionType)
        {
            // A missing row or null value gives an empty string through Convert.ToString.
            return Convert.ToString(DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true).ExecuteScalar("stp_PGGetSessionId", clientId, groupId, sessionType));
        }

        public static DataTable GetAllExchangeCombinedPeriodicity(string userId, string managerVersion)
        {
            return DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true).ExecuteDataSet("stp_GetAllExchangeCombinedPeriodicity", userId, managerVersion).Tables[0];
        }
    }
}
