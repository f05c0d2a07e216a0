/*
 * Supplies System.Data.SqlClient classes for each factory method DBHelper declares, so the base
 * class's command code runs against SQL Server.
 */
using System.Data.Common;
using System.Data.SqlClient;

namespace Zentanex.DataService.DBHelpers
{
    public class SqlDBHelper : DBHelper
    {
        public override DbConnection CreateConnection()
        {
            return new SqlConnection();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new SqlDataAdapter();
        }

        /// <summary>
        /// The cast relies on the command having been created by a SqlConnection, which holds for
        /// commands DBHelper makes from CreateConnection.
        /// </summary>
        public override void AddParameter(DbCommand cmd, string key, object value)
        {
            (cmd as SqlCommand).Parameters.AddWithValue(key, value);
        }

        public override DbCommandBuilder CreateCommandBuilder()
        {
            return new SqlCommandBuilder();
        }

        public override DbParameter CreateParameter()
        {
            return new SqlParameter();
        }
    }
}
