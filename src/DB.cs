/*
 * Runs a SQL query into a new DataTable, either with a given connection string or with the
 * DBCONFIG setting. ClsConfig.ConfigReadFile must have loaded that setting first, or the lookup is
 * null and ToString throws.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace BrireLor
{
    class DB
    {
        public static DataTable GetData(string sql)
        {
            return GetData(sql, ClsGeneral.DecodePassword(ClsConfig.ConfigList["DBCONFIG"].ToString()));
        }

        public static DataTable GetData(string sql, string connectionString)
        {
            DataTable dt = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(sql, connectionString))
            {
                da.Fill(dt);
            }
            return dt;
        }
    }
}
