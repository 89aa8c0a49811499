/*
 * Builds a SQL Server login connection string once and runs statements through ADO.NET, either as
 * commands without results or as queries filled into a DataSet.
 */
using System.Data;
using System.Data.SqlClient;

namespace AutoDumpAnalysis
{
    /// <summary>
    /// Runs statements on the crash database; each call opens its own pooled connection.
    /// </summary>
    class SqlClient
    {
        private string m_strConnection;

        public SqlClient(string strServer, string strDatabase, string strUserName, string strPassword)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = strServer;
            builder.InitialCatalog = strDatabase;
            builder.UserID = strUserName;
            builder.Password = strPassword;
            // The builder quotes values, so a password holding a semicolon stays one setting.
            m_strConnection = builder.ConnectionString;
        }

        public void Sql_ExecuteCmd(string strCmd)
        {
            // Errors from Open or execution reach the caller as SqlException, and the using blocks
            // close the connection either way.
            using (SqlConnection conn = new SqlConnection(m_strConnection))
            using (SqlCommand cmd = new SqlCommand(strCmd, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public DataSet Sql_SelectCmd(string strCmd)
        {
            DataSet dst = new DataSet();
            using (SqlConnection conn = new SqlConnection(m_strConnection))
            using (SqlDataAdapter adapter = new SqlDataAdapter(strCmd, conn))
            {
                // Fill opens and closes the connection itself; a statement that yields several
                // result sets gives several tables.
                adapter.Fill(dst);
            }
            return dst;
        }
    }
}
