/*
 * Builds an HTTP/1.1 request over a raw socket and delivers the parsed response to a callback.
 * SendRequestAsync resolves host and port from Url, wires three SocketClient events and connects.
 * Once connected, the request is handed to SendMessage; the first response the socket reports goes
 * to the callback, then the request is marked finished and the socket is disconnected. Each
 * request subscribes to CommunicationManager.SceneUpdate in its constructor, and only Dispose
 * removes that subscription.
 */
namespace Zentanex.Unity.Communication.Client.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Net;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Xml;
    using Zentanex.Unity.Communication.Client.Contracts;
    using Zentanex.Unity.Communication.Client.Internals;
    using Zentanex.Unity.Communication.Client;
    using WebRequestMethods = Zentanex.Unity.Communication.Client.WebRequestMethods;

    public class HttpRequest : IDisposable, IMessage
    {
        private Dictionary<string, string> headers;

        internal Action<string> StringCallBack { get; set; }

        internal Action<XmlDocument> XMLCallBack { get; set; }

        internal Action<byte[]> BytesCallBack { get; set; }

        internal Action<HttpResponse> ResponseCallback { get; set; }

        public HttpResponseTypes ResponseType { get; set; }

        public string RequestLine
        {
            get { return requestLine; }           
        }

        public Dictionary<string, string> Headers{
            get { return headers; }
        }

        public byte[] Data { get; set; }

        public WebRequestMethods Method { get; set; }

        public string Url { get; set; }

        private SocketClient socketClient;

        private bool finished;

        public bool Finished
        {
            get{return finished;}
            set{finished =value;}
        }

        protected HttpResponse response;

        public bool IsSendingMessage { get; set; }

       

        public HttpRequest()
        {
            this.IsSendingMessage = false;
            this.finished = false;

            headers = new Dictionary<string, string>();

            // A format string until ToArray fills in the method and the path.
            this.requestLine = "{0} {1} HTTP/1.1";

            // Default headers. ToArray rewrites Host and Content-Length from Url and Data each
            // time it runs.
            headers.Add("Content-Type", "application/x-www-form-urlencoded");
            headers.Add("Host", "");
            headers.Add("Content-Length", "0");
          
            // The static event keeps this request reachable until Dispose unsubscribes it.
            CommunicationManager.SceneUpdate += SceneUpdate;
            socketClient = new SocketClient(typeof(HttpPackageManager));
            Data = new byte[] { };
        }


        public void SceneUpdate(object sender, EventArgs e)
        { 
            
        }

        private string requestLine = "";

        public void SendRequestAsync(Action<HttpResponse> responseCallback)
        {
            // Only plain http URLs are accepted, in any letter case, and the seven characters of
            // that scheme are then cut off.
            if (!Url.ToLower().StartsWith("http://"))
            {
                throw new Exception("url must start width \"http://\"");
            }

            string[] addrs = Url.Remove(0, 7).Split('/');

            string host = addrs[0];

            string ipString = "";
            IPAddress ipAddress;
            string portNo = "";

            if (host.Contains(':'))
            {
                ipString = host.Split(':')[0];
                portNo = host.Split(':')[1];
            }
            else
            {
                ipString = host;
                portNo = "80";
            }

            // Dotted-quad text is parsed directly, and anything else goes to DNS.
            if (Regex.IsMatch(ipString,"\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}"))
            {
                ipAddress = IPAddress.Parse(ipString);
            }
            else
            {
                // Takes the first IPv4 address; First throws InvalidOperationException when DNS
                // returns none.
                ipAddress = Dns.GetHostAddresses(ipString)
                    .First(item => item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            }

            int port = int.Parse(portNo);

            // Attached before Connect is called. The request is sent from here once the state
            // change reports the socket as connected.
            socketClient.ConnectionStateChanged += (object s, EventArgs e) =>
            {
                if (socketClient.Connected)
                {
                    socketClient.SendMessage(this);
                }
            };

            // A failed connection or send is answered on the next scene update, as a response with
            // status 0 and no body. A request is answered once.
            socketClient.SocketErrorOccured += (object s, SocketErrorEventArgs e) =>
            {
                if (!this.finished)
                    socketClient.Message.Enqueue(new HttpResponse { Data = new byte[0] });
            };

            // The finished flag lets only the first message or error response reach the callback,
            // and the cast expects an HttpResponse. Clearing IsSendingMessage lets
            // HttpConnectionPool hand this request out again.
            socketClient.NewMessage += (object s, NewSocketMessageEventArgs e) =>
            {
                if (this.finished)
                    return;
                if (responseCallback != null)
                {
                    HttpResponse r = e.Message as HttpResponse;
                    r.Request = this;
                    responseCallback(r);
                   
                }
                this.IsSendingMessage = false;
                this.finished = true;
                socketClient.Disconnect();
            };

            socketClient.Connect(ipAddress, port);
            // Set after Connect returns, so the pool treats the request as busy until the response
            // handler clears the flag.
            this.IsSendingMessage = true;
        }

        public byte[] ToArray(  )
        {
            string[] addrs = Url.Remove(0, 7).Split('/');

            string host = addrs[0];
            string relativeAddress = "/" + string.Join("/", addrs.Skip(1).ToArray());

            string methodName = "";

            // Methods other than Post and Get leave methodName empty.
            switch (Method)
            {
                case WebRequestMethods.Post:
                    methodName = "POST";
                    break;
                case WebRequestMethods.Get:
                    methodName = "GET";
                    break;
            }

            this.requestLine = string.Format(this.RequestLine, methodName, relativeAddress);

            // Host keeps the port when Url has one.
            Headers["Host"] = host;
            Headers["Content-Length"] = Data.Length.ToString();

            MemoryStream ms = new MemoryStream();

            byte[] buffer0 = Encoding.UTF8.GetBytes(this.RequestLine + "\r\n");
            ms.Write(buffer0,0,buffer0.Length);

            foreach (var header in headers)
            {
                // Headers are written as Key:Value with no space, in dictionary order. The blank
                // line and the raw Data follow.
                byte[] buffer = Encoding.UTF8.GetBytes(header.Key + ":" + header.Value + "\r\n");
                ms.Write(buffer, 0, buffer.Length);
            }
            byte[] buffer2 = Encoding.UTF8.GetBytes("\r\n");
            ms.Write(buffer2, 0, buffer2.Length);
            ms.Write(Data, 0, Data.Length);

            byte[] b = ms.ToArray();
            ms.Close();
            
            return b;
        }

        public void Dispose()
        {
            // Undoes the constructor's SceneUpdate subscription and disposes the socket client.
            CommunicationManager.SceneUpdate -= SceneUpdate;
            socketClient.Dispose();
        }
    }

    /// <summary>
    /// Adds a Texture2D callback slot; everything else is inherited from HttpRequest.
    /// </summary>
    public class UnityHttpRequest:HttpRequest
    { 
        internal Action<UnityEngine.Texture2D> ImageCallBack { get; set; }
    }
}
