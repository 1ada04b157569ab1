/*
 * Database calls behind moving funds between products: manager status, the user's product priority
 * order, product balances, a unique reference number, recording a withdrawal and updating its
 * status. Each method opens a Database on the connection string it is given and runs one stored
 * procedure. FundWithdrawal records the request under a transaction id that CheckResponse later
 * looks up, both on the PG connection.
 */
using System;
using System.Data;
using FT.GenericBL;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace PGRMS
{
    public class clsPGFundAllocation
    {
        // "0" when the manager is up.
        public string GetManagerStatus(string connectionString, string omip)
        {
            return Convert.ToString(DatabaseFactory.CreateDatabase(connectionString, true).ExecuteScalar("stp_GetManagerStatus", omip));
        }

        // Rows with nProductCode, in priority order.
        public DataTable PGPrioritySettings(string connectionString, string clientId, string makerWebAdmin, string groupId)
        {
            return DatabaseFactory.CreateDatabase(connectionString, true).ExecuteDataSet("stp_PGGetPrioritySettings", clientId, makerWebAdmin, groupId).Tables[0];
        }

        // The product's balance in paise.
        public double ProductBalance(string connectionString, string clientId, int productCode, string groupId)
        {
            DataTable dtBalance = DatabaseFactory.CreateDatabase(connectionString, true).ExecuteDataSet("stp_PGGetAvailableBalance", productCode, clientId, "S", groupId).Tables[0];
            // A product with no balance row reports 0 instead of failing.
            return dtBalance.Rows.Count == 0 ? 0 : Convert.ToDouble(dtBalance.Rows[0]["nAmount"]);
        }

        public string UniqueRefrenceNo(string connectionString)
        {
            return Convert.ToString(DatabaseFactory.CreateDatabase(connectionString, true).ExecuteScalar("stp_GetUniqueID", 12));
        }

        // Records the request and moves the funds (amount in rupees, stored in paise): "Y", or "N" when that failed.
        public string FundWithdrawal(string tranId, string omip, string connOdin, string connPG, string connWebAdmin, string clientId, string groupId,
            string fromProductCode, string toProductCode, double amount, bool odinUser, string managerVersion)
        {
            try
            {
                // Rupees become paise here, so 150.25 is sent as 15025. A non-numeric product code
                // throws FormatException inside the try, so it too ends as "N" with a log line.
                DatabaseFactory.CreateDatabase(connPG, true).ExecuteDataSet("stp_PGFundWithdrawal", tranId, clientId, groupId,
                    Convert.ToInt32(fromProductCode), Convert.ToInt32(toProductCode), amount * 100);
                return "Y";
            }
            catch (Exception ex)
            {
                // The full exception is logged under module PG, so it lands in the daily PGLog
                // file rather than in ErrorLog.
                LogWriter.WriteLog("clsPGFundAllocation", "FundWithdrawal", ex.ToString(), "PG");
                return "N";
            }
        }

        // "Y" when the request went through: its funds were moved.
        public string CheckResponse(string tranId, string connOdin, string connPG)
        {
            // A missing result becomes an empty string, which is not "Y".
            return Convert.ToString(DatabaseFactory.CreateDatabase(connPG, true).ExecuteScalar("stp_PGCheckResponse", tranId));
        }

        public void UpdateFundWithdrawalStatus(string connectionString, string userId, string tranReqId, string status, int requestType)
        {
            // Run for its effect only; the returned DataSet is discarded.
            DatabaseFactory.CreateDatabase(connectionString, true).ExecuteDataSet("stp_PGUpdateFundWithdrawalStatus", userId, tranReqId, status, requestType);
        }
    }
}
