using System;
using System.Data;
using System.Data.Odbc;

namespace SendXML
{
    /// <summary>
    /// data.mdb, the config table. The file is opened through ODBC with the SQLite3 driver; Log
    /// opens log.mdb through the same code.
    /// </summary>
    public class Connect
    {
        private string chuoiketnoi;

        public Connect() : this(Bientoancuc.patch)
        {
        }

        protected Connect(string file)
        {
            chuoiketnoi = "Driver={SQLite3};Database=" + file;
        }

        public DataTable LayDataTable(string sql)
        {
            DataTable dt = new DataTable();
            using (OdbcConnection cn = new OdbcConnection(chuoiketnoi))
            using (OdbcDataAdapter da = new OdbcDataAdapter(sql, cn))
            {
                da.Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// Runs one statement whose '?' marks take the values in order, a null as NULL; returns the
        /// rows changed.
        /// </summary>
        protected int ThucThi(string sql, params object[] values)
        {
            using (OdbcConnection cn = new OdbcConnection(chuoiketnoi))
            using (OdbcCommand cmd = new OdbcCommand(sql, cn))
            {
                foreach (object value in values)
                    cmd.Parameters.AddWithValue("?", value ?? DBNull.Value);
                cn.Open();
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
