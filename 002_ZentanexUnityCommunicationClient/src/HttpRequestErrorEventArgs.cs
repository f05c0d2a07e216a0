/*
 * Event data carrying an HTTP status code and the response text.
 */
namespace Zentanex.Unity.Communication.Client{
    using System;

    public class HttpRequestErrorEventArgs:EventArgs{
        public int Status { get; set; }
        public string ResponseText { get; set; }
    }

}
