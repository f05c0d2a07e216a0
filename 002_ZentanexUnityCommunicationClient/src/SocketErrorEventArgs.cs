/*
 * Event data carrying the SocketError code of a failed socket operation.
 */
namespace Zentanex.Unity.Communication.Client{
    using System;
    using System.Net.Sockets;

    public class SocketErrorEventArgs:EventArgs{
        public SocketError SocketError { get; set; }
    }

}
