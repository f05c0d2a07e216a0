namespace Zentanex.Unity.Communication.Client.Contracts
{
    /// <summary>
    /// 表示该对象是一个HTTP请求相应后的响应对象
    /// </summary>
    public interface IResponseMessage
    {
        /// <summary>
        /// 从字节流中返回对象
        /// </summary>
        /// <param name="buffer">用于反序列化的对象字节流</param>
        void FillData(byte[] buffer);
    }
}
