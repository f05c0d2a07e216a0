/*
 * Event data that carries a text message describing an error.
 */
namespace Zentanex.Unity.Communication.Client{
    using System;

    public class ErrorEventArgs:EventArgs{
        public string Message { get; set; }
    }

}
