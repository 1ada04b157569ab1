/*
 * Shared helpers for the payment pages: Web.config settings, a daily log writer, message and
 * header text lookups, disclaimer rows and number formatting. LogWriter.WriteLog and both
 * ErrorLog.WriteLog overloads end in Append, which writes one file per day under the LogFolder
 * setting; the file name is the module plus "Log", or "ErrorLog" for errors. Each database lookup
 * opens a Database on the PG connection string and runs one stored procedure.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Web.Hosting;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.GenericBL
{
    public static class GenericConfigManager
    {
        public static string PG_CONN_STRING
        {
            get { return ConfigurationManager.ConnectionStrings["PG"].ConnectionString; }
        }

        public static string WEBADMIN_CONN_STRING
        {
            get { return ConfigurationManager.ConnectionStrings["WEBADMIN"].ConnectionString; }
        }

        public static bool EXCEPTION_STACKTRACE_STATUS
        {
            // Convert.ToBoolean gives false when the key is missing, and throws FormatException
            // for any text other than True or False in any letter case.
            get { return Convert.ToBoolean(ConfigurationManager.AppSettings["EXCEPTION_STACKTRACE_STATUS"]); }
        }
    }

    public static class LogWriter
    {
        /// <summary>
        /// One lock for every log file, so concurrent requests in this process append whole lines
        /// one at a time.
        /// </summary>
        private static readonly object fileLock = new object();

        public static void WriteLog(string pageName, string methodName, string message, string module = "PG")
        {
            Append(module + "Log", pageName, methodName, message);
        }

        // One line a call, in <LogFolder>/<file>_yyyyMMdd.log.
        internal static void Append(string file, string pageName, string methodName, string message)
        {
            string folder = HostingEnvironment.MapPath(ConfigurationManager.AppSettings["LogFolder"]);
            lock (fileLock)
            {
                Directory.CreateDirectory(folder);
                // The date is read as each line is written, so lines written after midnight start
                // the next day's file.
                File.AppendAllText(Path.Combine(folder, file + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("HH:mm:ss") + " " + pageName + " " + methodName + ": " + message + Environment.NewLine);
            }
        }
    }

    public static class ErrorLog
    {
        public static void WriteLog(string pageName, string methodName, bool stackTraceStatus, Exception ex)
        {
            // With stackTraceStatus true, ex.ToString() logs the type, message, stack trace and
            // inner exceptions; with false, only the message is logged.
            WriteLog(pageName, methodName, stackTraceStatus ? ex.ToString() : ex.Message);
        }

        public static void WriteLog(string pageName, string methodName, string message)
        {
            LogWriter.Append("ErrorLog", pageName, methodName, message);
        }
    }

    public static class MsgManager
    {
        public static string GetMsgCodeValue(string msgCode)
        {
            // A code with no row, or with a null value, comes back as an empty string through
            // Convert.ToString.
            return Convert.ToString(DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true).ExecuteScalar("stp_PGGetMsgCodeValue", msgCode));
        }
    }

    public static class ResourceManager
    {
        // The header text stored for a name, or the name itself.
        public static string GetCultureSpecificNames(string name)
        {
            return Convert.ToString(DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true).ExecuteScalar("stp_GetCultureSpecificNames", name));
        }
    }

    public static class GenericMethods
    {
        public static DataTable GetDisclaimerDetails(string pageName)
        {
            return DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true).ExecuteDataSet("stp_GetDisclaimerDetails", pageName).Tables[0];
        }
    }

    public static class CommonMethods
    {
        public static string FormatNumber(double value, int decimals)
        {
            // The "N" format uses the current culture, so 1234.5 with 2 decimals gives "1,234.50"
            // under en-US.
            return value.ToString("N" + decimals);
        }
    }
}
