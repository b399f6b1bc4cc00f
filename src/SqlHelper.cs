/*
 * Runs single SQL commands against a connection string; each call opens its own SqlConnection and
 * attaches the optional parameters only when the array is non-empty. ExecuteScalar and
 * ExecuteNonQuery dispose their connection before returning. ExecuteReader instead hands its open
 * connection over to the returned reader.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace DBObjectSearchLib
{
    public static class SqlHelper
    {
        public static IDataReader ExecuteReader(string connectionString, string commandText, SqlParameter[] sqlParams)
        {
            // The connection is not in a using block because it must outlive this method;
            // CommandBehavior.CloseConnection closes it when the caller closes or disposes the
            // reader.
            IDataReader rdr = null;
            SqlConnection con = new SqlConnection(connectionString);
            try
            {
                using (SqlCommand cmd = new SqlCommand(commandText, con))
                {
                    con.Open();
                    if (sqlParams != null && sqlParams.Length > 0)
                    {
                        cmd.Parameters.AddRange(sqlParams);
                    }
                    rdr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                }
            }
            catch
            {
                // Only when opening or executing fails is the connection disposed here, before the
                // exception is rethrown unchanged.
                con.Dispose();
                throw;
            }
            return rdr;
        }

        public static object ExecuteScalar(string connectionString, string commandText, SqlParameter[] sqlParams)
        {
            object result = null;

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(commandText, con))
                {
                    con.Open();

                    if (sqlParams != null && sqlParams.Length > 0)
                    {
                        cmd.Parameters.AddRange(sqlParams);
                    }
                    result = cmd.ExecuteScalar();
                }
            }
            return result;
        }

        public static int ExecuteNonQuery(string connectionString, string commandText, SqlParameter[] sqlParams)
        {
            int affected = 0;
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(commandText, con))
                {
                    con.Open();
                    if (sqlParams != null && sqlParams.Length > 0)
                    {
                        cmd.Parameters.AddRange(sqlParams);
                    }
                    affected = cmd.ExecuteNonQuery();
                }
            }
            return affected;
        }
    }
}
