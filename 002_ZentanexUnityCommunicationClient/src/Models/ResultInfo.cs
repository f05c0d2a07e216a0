namespace Zentanex.Unity.Communication.Client.Models
{
    /// <summary>
    /// 数据服务操作的结果
    /// </summary>
    public class ResultInfo
    {
        public bool OperationDone { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// A byte[] (a DataQuery or a list of entities), a string (the schema) or a DataSet.
        /// </summary>
        public object AdditionalData { get; set; }
    }
}
