using System;

namespace Zentanex.Unity.Communication.Client
{
    /// <summary>
    /// Movie and None have no case in the HttpClient dispatch, so such requests get no callback.
    /// </summary>
    public enum HttpResponseTypes
    {
        None = 0,
        Bytes,//返回类型为字节流
        Image,//返回类型为图片
        String,//返回类型为文本
        XML,//返回类型为XML
        Movie, //为电影播放
        Response //返回预定义的Response
    }
}
