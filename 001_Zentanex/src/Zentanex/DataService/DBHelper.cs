/*
 * Runs SQL commands through provider-neutral ADO.NET types, and a subclass supplies the concrete
 * connection, adapter, command builder and parameter objects. Create builds the SQL Server
 * subclass and records the typed DataSet and the assembly that defines it. ExecuteNonQuery and
 * CreateDataSet each open a fresh connection from the given string and attach the dictionary
 * entries as parameters through AddParameter. They report success, or the exception message, in a
 * ResultInfo instead of throwing. GetSchema reads only the column structure of a query and lets
 * exceptions reach the caller.
 */
using Zentanex.Unity.Communication.Client.Models;
using System;
using System.Data;
using System.Data.Common;
using System.Web.UI;
using System.Reflection;
using System.Collections.Generic;

namespace Zentanex.DataService
{
    public enum DatabaseType { MSSqlServer, Oracle }

    public abstract class DBHelper 
    {
        #region Abstract Functions
        public abstract DbConnection CreateConnection();
        public abstract DbDataAdapter CreateDataAdapter();
        public abstract DbCommandBuilder CreateCommandBuilder();
        public abstract DbParameter CreateParameter();
        public abstract void AddParameter(DbCommand cmd, string key, object value);
        #endregion

        /// <summary>
        /// The typed DataSet given to Create; InitTableAdapters reads its runtime type.
        /// </summary>
        DataSet typedDataSet;
        /// <summary>
        /// The assembly that defines the typed DataSet's class, set by InitTableAdapters.
        /// </summary>
        Assembly adaptersAssembly;

        public static DBHelper Create(DatabaseType type, DataSet typedDataSet)
        {
            Zentanex.DataService.DBHelpers.SqlDBHelper helper = new DBHelpers.SqlDBHelper();
            // typedDataSet must be assigned before InitTableAdapters runs, since that method calls
            // GetType on it; a null DataSet throws there.
            helper.typedDataSet = typedDataSet;
            helper.InitTableAdapters();

            return helper;
        }

        public void InitTableAdapters()
        {
            adaptersAssembly = typedDataSet.GetType().Assembly;
        }

        public ResultInfo ExecuteNonQuery(string connectionString, string commandText, Dictionary<string, object> parameters)
        {
            ResultInfo result = new ResultInfo();

            // The connection is created outside the try, so an exception from CreateConnection
            // propagates, while any later failure is caught below and the using still disposes the
            // connection.
            using (DbConnection conn = this.CreateConnection())
            {
                try
                {
                    conn.ConnectionString = connectionString;
                    DbCommand cmd = conn.CreateCommand();
                    cmd.CommandText = commandText;

                    // A null dictionary runs the command with no parameters.
                    if (parameters != null)
                    {
                        foreach (KeyValuePair<string, object> item in parameters)
                            AddParameter(cmd, item.Key, item.Value);
                    }

                    conn.Open();
                    cmd.ExecuteNonQuery();

                    result.OperationDone = true;
                }
                catch (Exception ex)
                {
                    // Failures are returned, not thrown, so callers must check OperationDone and
                    // read Message.
                    result.OperationDone = false;
                    result.Message = ex.Message;
                }
            }

            return result;
        }

        public ResultInfo CreateDataSet(string connectionString, string commandText, Dictionary<string, object> parameters)
        {
            ResultInfo result = new ResultInfo();

            using (DbConnection conn = this.CreateConnection())
            {
                try
                {
                    conn.ConnectionString = connectionString;
                    DbCommand cmd = conn.CreateCommand();
                    cmd.CommandText = commandText;

                    if (parameters != null)
                    {
                        foreach (KeyValuePair<string, object> item in parameters)
                            AddParameter(cmd, item.Key, item.Value);
                    }

                    // Fill opens the closed connection itself and closes it afterwards; each
                    // result set the command returns becomes its own table in resultSet.
                    DbDataAdapter adapter = this.CreateDataAdapter();
                    adapter.SelectCommand = cmd;

                    DataSet resultSet = new DataSet();
                    adapter.Fill(resultSet);

                    result.OperationDone = true;
                    result.AdditionalData = resultSet;
                }
                catch (Exception ex)
                {
                    result.OperationDone = false;
                    result.Message = ex.Message;
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike the other two methods, this takes no parameters and has no try, so any error
        /// reaches the caller.
        /// </summary>
        public DataSet GetSchema(string connectionString, string commandText)
        {
            DataSet schemaData = new DataSet();

            using (DbConnection conn = this.CreateConnection())
            {
                conn.ConnectionString = connectionString;
                DbCommand cmd = conn.CreateCommand();
                cmd.CommandText = commandText;

                DbDataAdapter adapter = this.CreateDataAdapter();
                adapter.SelectCommand = cmd;

                // SchemaType.Source fills tables with the source's columns and keys but adds no
                // rows.
                adapter.FillSchema(schemaData, SchemaType.Source);
            }

            return schemaData;
        }
    }
}
