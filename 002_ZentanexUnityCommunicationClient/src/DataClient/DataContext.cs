/*
 * Wraps a data service reached by HTTP POST: the constructor requests the schema, and every later
 * exchange goes through SendMessage, which stamps a package with a Guid and hands the decoded
 * reply to an optional callback. The GetSchema reply fills dsSchema and builds one DataEntitySet
 * per table in Tables, then sets SchemaLoaded and raises SchemaLoadCompleted. SaveChanges gathers
 * every changed entity from those sets, stamps them with the package Guid and sends them as one
 * BatchUpdate. When the server reports success, each set accepts the changes tagged with the
 * returned ID. HTTP failures surface through the Error event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Xml;
using Zentanex.Unity.Communication.Client.Contracts;
using Zentanex.Unity.Communication.Client.Models;

namespace Zentanex.Unity.Communication.Client.DataClient
{
    /// <summary>
    /// 数据服务上下文
    /// </summary>
    public class DataContext
    {
        private string url;
        private Socket socketClient;
        private SocketAsyncEventArgs connectArgs = new SocketAsyncEventArgs();
        private SocketAsyncEventArgs sendArgs = new SocketAsyncEventArgs();
        private SocketAsyncEventArgs receiveArgs = new SocketAsyncEventArgs();
        /// <summary>
        /// 待处理的数据报队列
        /// </summary>
        private Queue packageQueue = new Queue();

        /// <summary>
        /// 用于处理特定命令的处理器
        /// </summary>
        private Dictionary<string, Action<DataServicePackage>> processors = new Dictionary<string, Action<DataServicePackage>>();

        /// <summary>
        /// Schema read from the GetSchema reply. DataEntity looks up each table's primary key here
        /// by table name, which is why entity rows must carry the schema table's name.
        /// </summary>
        internal DataSet dsSchema = new DataSet();

        private Dictionary<Guid, Action<DataServicePackage>> callbackList = new Dictionary<Guid, Action<DataServicePackage>>();

        public event EventHandler<ErrorEventArgs> Error;

        internal Queue PackageQueue
        {
            get
            {
                return this.packageQueue;
            }
            set
            {
                this.packageQueue = value;
            }
        }

        /// <summary>
        /// 架构是否已经加载
        /// </summary>
        public bool SchemaLoaded { get; set; }

        /// <summary>
        /// Raised once the GetSchema reply has been parsed and Tables is filled. A handler attached
        /// after the reply arrives never sees it, so check SchemaLoaded as well.
        /// </summary>
        public event EventHandler SchemaLoadCompleted;

        /// <summary>
        /// Null until the GetSchema reply arrives. SaveChanges enumerates it, so calling
        /// SaveChanges before SchemaLoaded is true throws.
        /// </summary>
        private Dictionary<string, DataEntitySet> tables;

        /// <summary>
        /// 获取由架构定义的数据实体集
        /// </summary>
        public Dictionary<string, DataEntitySet> Tables
        {
            get
            {
                return this.tables;
            }
            set
            {
                this.tables = value;
            }
        }

        /// <summary>
        /// 初始化客户端
        /// </summary>
        /// <param name="url"></param>
        public DataContext(string url)
        {
            this.url = url;
            DataServicePackage dataServicePackage = new DataServicePackage();
            dataServicePackage.Command = "GetSchema";
            // The HTTP client must exist before the SendMessage call below, which posts through
            // it. Subscribing Error here means a failed schema request is reported through
            // RaiseError.
            this.httpClient = HttpClient.CreateInstance();
            this.httpClient.Error += new EventHandler<HttpRequestErrorEventArgs>(this.httpClient_Error);
            Action<DataServicePackage> callback = delegate(DataServicePackage response)
            {
                StringReader stringReader = new StringReader(response.Result.AdditionalData.ToString());
                XmlReaderSettings settings = new XmlReaderSettings();
                // With no resolver, the XML reader does not fetch external resources referenced by
                // the schema text.
                settings.XmlResolver = null;
                using (XmlReader xmlReader = XmlReader.Create(stringReader, settings))
                {
                    // ReadSchema mode loads the tables, columns, keys and relations described
                    // inline. DataEntity later relies on the primary keys and child relations read
                    // here.
                    this.dsSchema.ReadXml(xmlReader, XmlReadMode.ReadSchema);
                }
                this.tables = new Dictionary<string, DataEntitySet>();
                foreach (DataTable dataTable in this.dsSchema.Tables)
                {
                    // Each top-level set is created as a non-navigation set and stays empty until
                    // its LoadAsync fills it.
                    this.tables.Add(dataTable.TableName, new DataEntitySet(this, dataTable, false));
                }
                this.SchemaLoaded = true;
                if (this.SchemaLoadCompleted != null)
                {
                    this.SchemaLoadCompleted(this, new EventArgs());
                }
            };
            this.SendMessage(dataServicePackage, callback);
        }

        private void httpClient_Error(object sender, HttpRequestErrorEventArgs e)
        {
            this.RaiseError(string.Format("http请求发生异常，状态编号：{0},\r\n{1}", e.Status, e.ResponseText));
        }

        public void SendMessage(DataServicePackage package)
        {
            this.SendMessage(package, null);
        }

        public void SendMessage(DataServicePackage package, Action<DataServicePackage> callback)
        {
            Guid packageID = Guid.NewGuid();
            this.SendMessage(packageID, package, callback);
        }

        public void SendMessage(Guid packageID, DataServicePackage package, Action<DataServicePackage> callback)
        {
            package.ID = packageID;
            // With no callback the reply is never decoded, so sends without a callback skip
            // deserialization entirely.
            Action<HttpResponse> responseCallback = delegate(HttpResponse response)
            {
                if (callback != null)
                {
                    DataServicePackage result = response.GetData<DataServicePackage>();
                    callback(result);
                }
            };
            this.httpClient.BeginPost(url, package, responseCallback);
        }

        /// <summary>
        /// 向服务器提交修改
        /// </summary>
        public void SaveChanges()
        {
            this.SaveChanges(RefreshMode.ClientWins);
        }

        /// <summary>
        /// 向服务器提交修改
        /// </summary>
        public void SaveChanges(RefreshMode refreshMode)
        {
            // Set here and cleared only inside the reply callback, so it stays set while the batch
            // is in flight and remains set if no reply ever comes.
            this.locked = true;
            Guid packageID = Guid.NewGuid();
            List<DataEntity> list = new List<DataEntity>();
            foreach (KeyValuePair<string, DataEntitySet> keyValuePair in this.Tables)
            {
                list.AddRange(keyValuePair.Value.ChangedEntities);
            }
            foreach (DataEntity dataEntity in list)
            {
                // The same Guid becomes the package ID, letting AcceptChanges(Guid) later pick out
                // exactly the entities sent in this batch. Entities outside the batch keep
                // whatever stamp they had and stay pending.
                dataEntity.UpdateStub = packageID;
            }
            DataServicePackage dataServicePackage = new DataServicePackage();
            dataServicePackage.Command = "BatchUpdate";
            dataServicePackage.RefreshMode = refreshMode;
            dataServicePackage.Result = new ResultInfo
            {
                AdditionalData = list.ToByteArray()
            };
            this.SendMessage(packageID, dataServicePackage, delegate(DataServicePackage result)
            {
                // On failure nothing is accepted: entities keep their states, so a later
                // SaveChanges sends them again. The lock is released either way.
                if (result.Result.OperationDone)
                {
                    foreach (KeyValuePair<string, DataEntitySet> keyValuePair2 in this.tables)
                    {
                        // Accepting is keyed on the ID carried in the reply, which selects this
                        // batch only if the server echoes the request ID.
                        keyValuePair2.Value.AcceptChanges(result.ID);
                    }
                }
                this.locked = false;
            });
        }

        /// <summary>
        /// 引发Error事件
        /// </summary>
        /// <param name="message"></param>
        protected void RaiseError(string message)
        {
            // With no subscribers the error is dropped.
            if (this.Error != null)
            {
                this.Error(this, new ErrorEventArgs
                {
                    Message = message
                });
            }
        }

        /// <summary>
        /// 获取服务URL
        /// </summary>
        public string ServiceUrl
        {
            get
            {
                return this.url;
            }
        }

        /// <summary>
        /// 是否已被锁定
        /// </summary>
        internal bool locked;

        /// <summary>
        /// HTTP客户端实例
        /// </summary>
        private HttpClient httpClient;
    }
}
