/*
 * Runs SQL against the pharmacy database. Each call opens its own SqlConnection and disposes of it
 * before returning, so calls share no connection. Reads go through Fill and come back as a filled
 * DataTable; ExecuteQuery returns the number of rows affected.
 */
using System.Data;
using System.Data.SqlClient;

namespace GarvaRen
{
    /// <summary>
    /// The pharmacy's SQL Server database, reached with the connection string that DBCONFIG
    /// holds encoded. Errors are thrown to the caller.
    /// </summary>
    public static class DB
    {
        private static string ConnectionString
        {
            // Decoded from Base64 on every access, so ConfigList must be filled before the first
            // query; a missing DBCONFIG key throws KeyNotFoundException.
            get { return ClsGeneral.DecodePassword(ClsConfig.ConfigList["DBCONFIG"]); }
        }

        public static DataTable GetData(string query)
        {
            return GetData(query, ConnectionString);
        }

        public static DataTable GetData(string query, string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                return Fill(new SqlCommand(query, connection));
            }
        }

        public static DataTable GetDataBySPName(string procedureName)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                return Fill(new SqlCommand(procedureName, connection) { CommandType = CommandType.StoredProcedure });
            }
        }

        public static int ExecuteQuery(string query, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlCommand command = new SqlCommand(query, connection))
            {
                command.Parameters.AddRange(parameters);
                // ExecuteNonQuery needs an open connection, unlike the adapter reads in Fill.
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        private static DataTable Fill(SqlCommand command)
        {
            using (command)
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                DataTable table = new DataTable();
                // SqlDataAdapter.Fill opens a closed connection itself and closes it again, which
                // is why no Open call comes first.
                adapter.Fill(table);
                return table;
            }
        }
    }
}
