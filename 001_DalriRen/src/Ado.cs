/*
 * Runs SQL commands that callers build against the connection string in Comun.Const. Each call
 * opens its own connection and closes it when the call ends. ExecuteQuery returns the rows as a
 * table, and ExecuteCommand returns the count of affected rows.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace DalriRen
{
    public static class Ado
    {
        public static DataTable ExecuteQuery(SqlCommand aCommand)
        {
            String lConnectionStr = Comun.Const.WeldevoSyncSqlConnectionString;
            System.Data.DataTable lTable = null;
            using (System.Data.SqlClient.SqlConnection lConn = new System.Data.SqlClient.SqlConnection(lConnectionStr))
            {
                lConn.Open();
                // A timeout of 0 lets the command run with no time limit.
                aCommand.CommandTimeout = 0;
                // The connection is attached here, so any connection the caller set beforehand is
                // replaced.
                aCommand.Connection = lConn;
                using (System.Data.SqlClient.SqlDataAdapter lSqlDatAdp = new System.Data.SqlClient.SqlDataAdapter(aCommand))
                {
                    lTable = new System.Data.DataTable();
                    lSqlDatAdp.Fill(lTable);
                    // Callers get null rather than an empty table when the query yields no rows,
                    // so they must check for null before reading Rows.
                    if (lTable == null ||
                        lTable.Rows.Count == 0)
                        lTable = null;
                }
            }
            return lTable;
        }

        public static int ExecuteCommand(SqlCommand aCommand)
        {
            String lConnectionStr = Comun.Const.WeldevoSyncSqlConnectionString;
            int lCount = 0;
            using (System.Data.SqlClient.SqlConnection lConn = new System.Data.SqlClient.SqlConnection(lConnectionStr))
            {
                lConn.Open();
                aCommand.CommandTimeout = 0;
                aCommand.Connection = lConn;
                // For example, an UPDATE that touches three rows returns 3. Statements that modify
                // no rows, such as a SELECT, return -1.
                lCount = aCommand.ExecuteNonQuery();
            }
            return lCount;
        }
    }
}
