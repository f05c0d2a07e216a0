/*
 * Answers binary data requests posted to an ASP.NET page, using one cached service for each
 * connection string and typed data set. A page calls Create on each request. Create finds or
 * builds the service, and if the request is a POST with a body, it decodes the body into a
 * package. It runs ProcessMessage under a lock on that service, writes the reply bytes and ends
 * the response. GetSchema must run before GetData or BatchUpdate, because it is the step that
 * fills the per-table adapter map those commands read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.IO;
using System.Text;
using System.Web.UI;
using Zentanex.DataService.DBHelpers;
using System.Configuration;
using Zentanex.Unity.Communication.Client;
using Zentanex.Unity.Communication.Client.DataClient;
using Zentanex.Unity.Communication.Client.Models;

namespace Zentanex.DataService
{
    public class DataService
    {
        private string connectionStringName = "";
        /// <summary>
        /// Built once per service for SQL Server and bound to the typed data set, so all commands
        /// share the same helper.
        /// </summary>
        private DBHelper dbHelper;
        private DataSet typedDataSet;
        /// <summary>
        /// Keyed by table name and filled only by GetSchema; it lives as long as the cached
        /// service.
        /// </summary>
        private Dictionary<string, DataServiceDataAdapter> dataAdapters = new Dictionary<string, DataServiceDataAdapter>();
        private static System.Web.UI.Page currentHostPage;
        /// <summary>
        /// One service for each connection string name and typed data set that a page registers.
        /// </summary>
        private static Dictionary<string, DataService> services = new Dictionary<string, DataService>();

        /// <summary>
        /// Protected, so instances come only through Create's cache.
        /// </summary>
        protected DataService(string connectionStringName, DataSet typedDataSet)
        {
            this.typedDataSet = typedDataSet;
            this.connectionStringName = connectionStringName;

            dbHelper = DBHelper.Create(DatabaseType.MSSqlServer, this.typedDataSet);
        }

        /// <summary>
        /// Read from configuration by name on every access, so each command sees the current
        /// setting.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                return ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
            }
        }

        public static void Create(System.Web.UI.Page hostPage, string connectionStringName, DataSet typedDataSet)
        {
            currentHostPage = hostPage;
            DataService service;
            // For example "Main|Shop.OrdersDs|OrdersDs". The same name with another data set class
            // or DataSetName gets its own service.
            string key = connectionStringName + "|" + typedDataSet.GetType().FullName + "|" + typedDataSet.DataSetName;
            lock (services)
            {
                // When the key already exists, the typedDataSet passed in is not used, and the
                // service keeps the set it was first built with.
                if (!services.TryGetValue(key, out service))
                {
                    service = services[key] = new DataService(connectionStringName, typedDataSet);
                }
            }

            // A GET or an empty POST returns here without writing anything, so the page renders
            // normally.
            if (hostPage.Request.ContentLength != 0 && hostPage.Request.HttpMethod == "POST")
            {
                System.IO.Stream s = hostPage.Request.InputStream;
                byte[] buffer = new byte[hostPage.Request.ContentLength];
                s.Read(buffer, 0, buffer.Length);
                DataServicePackage package = DataServicePackage.Create(buffer);
                DataServicePackage result;
                // Requests run on several threads; one service answers one at a time.
                lock (service)
                {
                    result = service.ProcessMessage(package);
                }
                hostPage.Response.BinaryWrite(result.ToArray());
                // Ending the response keeps the page's own markup out of the binary reply.
                hostPage.Response.End();
            }
        }

        /// <summary>
        /// The reply copies Command and ID so the client can match it to its request. An unknown
        /// command returns a package with no Result set.
        /// </summary>
        public DataServicePackage ProcessMessage(DataServicePackage package)
        {
            DataServicePackage result = new DataServicePackage();
            result.Command = package.Command;
            result.ID = package.ID;

            switch (package.Command)
            {
                case "GetData":
                    string tableName = package.CommandText;
                    DataQuery dataQuery = DataQuery.Create(package.Result.AdditionalData as byte[]);
                    result.Result = new ResultInfo();
                    try
                    {
                        // If GetSchema has not run for this table, the lookup throws and the
                        // caller gets only the message, with OperationDone not set.
                        result.Result.AdditionalData = dataAdapters[tableName].GetData(dataQuery);
                        result.Result.OperationDone = true;
                    }
                    catch (Exception e)
                    {
                        result.Result.Message = e.Message;                        
                    }

                    break;

                case "BatchUpdate":
                    List<DataEntity> entityList = Extension.ToDataEntityList(package.Result.AdditionalData as byte[]);
                    // Groups the entities by table, in the order each table first appears in the
                    // list.
                    var entitySets = entityList.GroupBy(entity => { return entity.TableName; });

                    ResultInfo resultInfo = new ResultInfo();
                    resultInfo.OperationDone = true;
                    try
                    {
                        foreach (var entitySet in entitySets)
                        {
                            List<DataEntity> insertList = entitySet.Where(entity => entity.State == EntityState.Added).ToList();
                            List<DataEntity> updateList = entitySet.Where(entity => entity.State == EntityState.Changed).ToList();
                            List<DataEntity> deletedList = entitySet.Where(entity => entity.State == EntityState.Deleted).ToList();

                            DataServiceDataAdapter adapter = dataAdapters[entitySet.First().TableName];

                            // Each table gets its updates, then its deletes, then its inserts. If
                            // a table throws, the tables before it stay applied, the rest are
                            // skipped, and the error is reported.
                            adapter.Update(updateList, package.RefreshMode);
                            adapter.Delete(deletedList, package.RefreshMode);
                            adapter.Insert(insertList);
                        }
                    }
                    catch (Exception e)
                    {
                        resultInfo.OperationDone = false;
                        resultInfo.Message = e.Message;
                    }

                    result.Result = resultInfo;

                    break;

                case "CreateDataSet":
                    // A null Result means no parameters. Column names become the keys. This case
                    // has no try, so any exception leaves ProcessMessage and Create.
                    Dictionary<string, object> parameters = package.Result == null ? null :
                        DataPropertySet.Create(package.Result.AdditionalData as byte[]).ToDictionary(p => p.ColumnName, p => p.Value);
                    result.Result = dbHelper.CreateDataSet(ConnectionString, package.CommandText, parameters);
                    break;

                case "GetSchema":
                    StringBuilder dataBuilder = new StringBuilder();
                    StringWriter stringWriter = new StringWriter(dataBuilder);

                    // WriteSchema puts the schema and the current rows into one XML string for the
                    // client.
                    typedDataSet.WriteXml(stringWriter, XmlWriteMode.WriteSchema);

                    result.Result = new ResultInfo { OperationDone = true, AdditionalData = dataBuilder.ToString() };

                    foreach (DataTable table in typedDataSet.Tables)
                    {
                        // Repeated GetSchema calls keep existing adapters instead of replacing
                        // them.
                        if (!dataAdapters.ContainsKey(table.TableName))
                        {
                            dataAdapters.Add(table.TableName, new DataServiceDataAdapter(table, dbHelper, ConnectionString));
                        }
                    }
                    break;
            }
            return result;
        }

    }
}
