/*
 * Event data carrying one decoded message as an untyped object.
 */
namespace Zentanex.Unity.Communication.Client{
    using System;

    using Zentanex.Unity.Communication.Client.Contracts;

    public class NewSocketMessageEventArgs:EventArgs{
        public object Message { get; set; }
    }
}
