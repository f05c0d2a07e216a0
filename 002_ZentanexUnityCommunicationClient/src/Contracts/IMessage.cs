namespace Zentanex.Unity.Communication.Client.Contracts
{
    /// <summary>
    /// 表示该对象是一个消息
    /// </summary>
    public interface IMessage
    {
        /// <summary>
        /// 将对象转化为字节数组
        /// </summary>
        /// <returns>转化后的字节数组</returns>
        byte[] ToArray();
    }
}
