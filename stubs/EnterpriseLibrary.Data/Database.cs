// Stand-in for Enterprise Library's Data Access Application Block (Microsoft.Practices.EnterpriseLibrary.Data),
// which no registry here serves. It holds only what the Funds View calls: a Database made from a connection
// string that runs a stored procedure through System.Data.SqlClient as "EXEC name @p0, @p1, ...".
using System;
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        // isConnectionString: the callers always pass a connection string, never a configuration name.
        public static Database CreateDatabase(string connectionString, bool isConnectionString)
        {
            return new Database(connectionString);
        }
    }

    public class Database
    {
        private readonly string connectionString;

        internal Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DataSet ExecuteDataSet(string storedProcedureName, params object[] parameterValues)
        {
            DataSet dataSet = new DataSet();
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = CreateCommand(connection, storedProcedureName, parameterValues))
            {
                new SqlDataAdapter(command).Fill(dataSet);
            }
            return dataSet;
        }

        public object ExecuteScalar(string storedProcedureName, params object[] parameterValues)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = CreateCommand(connection, storedProcedureName, parameterValues))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        private static SqlCommand CreateCommand(SqlConnection connection, string storedProcedureName, object[] parameterValues)
        {
            SqlCommand command = new SqlCommand("EXEC " + storedProcedureName, connection);
            for (int i = 0; i < parameterValues.Length; i++)
            {
                command.CommandText += (i == 0 ? " " : ", ") + "@p" + i;
                command.Parameters.AddWithValue("@p" + i, parameterValues[i] ?? DBNull.Value);
            }
            return command;
        }
    }
}
