/*
 * Exercises the client's transports against loopback servers started by the Loopback helper: TCP
 * messages, connection failures and closes, HTTP GET and POST, and a texture download. It also
 * tests the package managers that cut byte streams into DataServicePackage, HttpResponse and
 * ZentanexMessage objects. Each asynchronous test stores what its callbacks receive in locals,
 * hands Loopback.Pump a condition that holds once every expected callback has fired, and asserts
 * only after that. The package-manager tests feed hand-made streams in pieces instead, and check
 * that nothing comes out until a whole message is there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using UnityEngine;
using Xunit;
using Zentanex.Unity.Communication.Client;
using Zentanex.Unity.Communication.Client.Contracts;
using Zentanex.Unity.Communication.Client.DataClient;
using Zentanex.Unity.Communication.Client.Internals;
using Zentanex.Unity.Communication.Client.Models;

namespace Zentanex.Tests
{
    public class ClientTransportTests
    {
        private static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        private static Tuple<int, byte[]> Answer(int status, byte[] body)
        {
            return Tuple.Create(status, body);
        }

        [Fact]
        public void TcpMessageComesBackThroughNewMessageOnALaterUpdate()
        {
            var client = CommunicationManager.CreateInstance().ConnectTcp(IPAddress.Loopback, Loopback.StartEcho());
            ZentanexMessage received = null;
            EventHandler send = (s, e) =>
            {
                var message = new ZentanexMessage { CommandName = "Move" };
                message.Properties.Add("x", 42);
                message.Properties.Add("name", "player");
                client.SendMessage(message);
            };
            client.NewMessage += (s, e) => received = (ZentanexMessage)e.Message;
            // ConnectTcp starts connecting before it returns, so on loopback the connection may
            // already stand when the handler is attached.
            client.ConnectionStateChanged += send;
            if (client.Connected)
                send(client, EventArgs.Empty);

            Loopback.Pump(() => received != null);
            Assert.Equal("Move", received.CommandName);
            Assert.Equal(42, received.Properties["x"]);
            Assert.Equal("player", received.Properties["name"]);
        }

        [Fact]
        public void TcpConnectionToAClosedPortRaisesSocketError()
        {
            SocketErrorEventArgs error = null;
            var client = new SocketClient();
            client.SocketErrorOccured += (s, e) => error = e;
            client.Connect(IPAddress.Loopback, Loopback.FreePort());
            Loopback.Pump(() => error != null);
            // Only a failure is required, not a particular SocketError value.
            Assert.NotEqual(System.Net.Sockets.SocketError.Success, error.SocketError);
        }

        [Fact]
        public void TcpPeerThatClosesEndsTheConnectionAndRaisesConnectionStateChanged()
        {
            bool closed = false;
            var client = new SocketClient();
            // The flag latches: the event may also be raised while Connected is true, so closed
            // stays true once any raise has seen a closed connection, rather than following the
            // latest one.
            client.ConnectionStateChanged += (s, e) => closed = closed || !client.Connected;
            client.Connect(IPAddress.Loopback, Loopback.StartClosing());
            Loopback.Pump(() => closed);
            Assert.False(client.Connected);
        }

        [Fact]
        public void TcpClientDisposedLeavesTheSceneUpdate()
        {
            // There is no assertion. The test passes if Update completes without an exception
            // after a client has been disposed.
            new SocketClient().Dispose();
            CommunicationManager.CreateInstance().Update();
        }

        [Fact]
        public void HttpGetHandsStringBytesAndXmlAndA404AndARefusedConnectionRaiseError()
        {
            // Any path not listed gets status 404 with the body "not here".
            string url = "http://127.0.0.1:" + Loopback.StartHttp((path, body) =>
                path == "/" ? Answer(200, Bytes("root")) :
                path == "/text" ? Answer(200, Bytes("hello")) :
                path == "/xml" ? Answer(200, Bytes("<players><player name=\"ann\"/></players>")) :
                path == "/bytes" ? Answer(200, new byte[] { 1, 2, 3 }) :
                Answer(404, Bytes("not here")));
            var http = CommunicationManager.CreateInstance().GetHttpClient();
            string text = null, missing = null, root = null, refused = null;
            byte[] bytes = null;
            XmlDocument xml = null;
            var errors = new List<int>();
            // Errors arrive in no fixed order, so they are sorted before the check. The 404
            // reports status 404, and the refused connection reports 0.
            EventHandler<HttpRequestErrorEventArgs> onError = (s, e) => errors.Add(e.Status);
            http.Error += onError;
            try
            {
                http.BeginGetHttpContent(url + "/text", (string s) => text = s);
                http.BeginGetHttpContent(url + "/bytes", (byte[] b) => bytes = b);
                http.BeginGetHttpContent(url + "/xml", (XmlDocument d) => xml = d);
                http.BeginGetHttpContent(url + "/missing", (string s) => missing = s);
                // This url has no path, so the server sees "/" and answers "root".
                http.BeginGetHttpContent(url, (string s) => root = s);
                http.BeginGetHttpContent("http://127.0.0.1:" + Loopback.FreePort() + "/", (string s) => refused = s);
                Loopback.Pump(() => text != null && bytes != null && xml != null && missing != null && root != null && refused != null);
            }
            finally
            {
                // Detached in finally, so the handler is removed even when Pump or a callback
                // throws.
                http.Error -= onError;
            }

            Assert.Equal("hello", text);
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
            Assert.Equal("ann", xml.SelectSingleNode("/players/player/@name").Value);
            Assert.Equal(new[] { 0, 404 }, errors.OrderBy(status => status));
            // A failed request still reaches its callback. The 404 hands over its body, and the
            // refused connection hands over an empty string, which is why the wait condition can
            // require every result to be non-null.
            Assert.Equal("not here", missing);
            Assert.Equal("root", root);
            Assert.Equal("", refused);
        }

        [Fact]
        public void HttpPostHandsTheResponseWithStatusAndBody()
        {
            // The server reverses the body, so the result 3, 2, 1 shows that the posted bytes
            // reached the server and that the answer, not the request, was handed back.
            string url = "http://127.0.0.1:" + Loopback.StartHttp((path, body) => Answer(200, body.Reverse().ToArray())) + "/echo";
            HttpResponse response = null;
            CommunicationManager.CreateInstance().GetHttpClient().BeginPost(url, new byte[] { 1, 2, 3 }, r => response = r);
            Loopback.Pump(() => response != null);
            Assert.Equal(200, response.Status);
            Assert.Equal(new byte[] { 3, 2, 1 }, response.Data);
        }

        [Fact]
        public void UnityHttpClientHandsATextureWithTheImageSize()
        {
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 1, 0x2C, 0, 0, 0, 0x96, 8, 6, 0, 0, 0, 0, 0, 0, 0 };
            string url = "http://127.0.0.1:" + Loopback.StartHttp((path, body) => Answer(200, png)) + "/face.png";
            var manager = UnityCommunicationManager.CreateInstance();
            Texture2D texture = null;
            int frames = 0;
            EventHandler onFrame = (s, e) => frames++;
            UnityCommunicationManager.SceneUpdate += onFrame;
            manager.GetHttpClient().BeginGetHttpContent(url, (Texture2D t) => texture = t);
            // The condition calls manager.Update on every check. The counter attached to
            // SceneUpdate then shows that those calls raised the event while waiting.
            Loopback.Pump(() => { manager.Update(); return texture != null; });
            UnityCommunicationManager.SceneUpdate -= onFrame;
            Assert.NotEqual(0, frames);
            Assert.Equal(300, texture.width);
            Assert.Equal(150, texture.height);
        }

        private static byte[] HttpBytes(DataServicePackage package)
        {
            var body = package.ToArray();
            // Wraps the package bytes in a raw HTTP response with two Set-Cookie headers and a
            // Content-Length, so the manager must find the end of each body from that length.
            return Bytes("HTTP/1.1 200 OK\r\nSet-Cookie: a=1\r\nSet-Cookie: b=2\r\nContent-Length: " + body.Length + "\r\n\r\n").Concat(body).ToArray();
        }

        [Fact]
        public void DataClientPackageManagerJoinsResponsesSplitAcrossReads()
        {
            var first = new DataServicePackage { Command = "GetSchema", ID = Guid.NewGuid() };
            var second = new DataServicePackage { Command = "GetData", CommandText = "Players", ID = Guid.NewGuid() };
            var stream = HttpBytes(first).Concat(HttpBytes(second)).ToArray();
            var manager = new DataClientPackageManager();

            // The stream is cut 10 bytes before its end, inside the second body. The first call
            // can complete only the first response, the second call supplies the last 10 bytes,
            // and the joined results must hold both packages in order.
            var packages = manager.AddToQueue(stream, 0, stream.Length - 10).Concat(manager.AddToQueue(stream, stream.Length - 10, 10)).Cast<DataServicePackage>().ToArray();

            Assert.Equal(new[] { first.ID, second.ID }, packages.Select(p => p.ID));
            Assert.Equal("Players", packages[1].CommandText);
        }

        [Fact]
        public void HttpPackageManagerKeepsRepeatedHeadersAndColonsAndJoinsChunks()
        {
            var stream = Bytes("HTTP/1.1 200 OK\r\nSet-Cookie: a=1\r\nSet-Cookie: b=2\r\nLocation: http://h/x\r\nTransfer-Encoding: chunked\r\n\r\n" +
                "3\r\nabc\r\n2\r\nde\r\n0\r\n\r\nHTTP/1.1 204 No Content\r\n\r\n");
            var manager = new HttpPackageManager();

            Assert.Empty(manager.AddToQueue(stream, 0, 110));
            var responses = manager.AddToQueue(stream, 110, stream.Length - 110).Cast<HttpResponse>().ToArray();

            Assert.Equal("abcde", responses[0].StringContent);
            // The value keeps its leading space and its own colon, so a header line is split at
            // its first colon only, and the key is looked up in lower case.
            Assert.Equal(" http://h/x", responses[0].Headers["location"]);
            // Of the two Set-Cookie lines, the later value is the one kept.
            Assert.Equal(" b=2", responses[0].Headers["set-cookie"]);
            // The 204 has neither a Content-Length nor chunking, yet it comes back from the same
            // read that finished the chunked response.
            Assert.Equal(204, responses[1].Status);
        }

        [Fact]
        public void PackageWithADataSetResultComesBackWhole()
        {
            var table = new DataTable("Players");
            table.Columns.Add("Name", typeof(string));
            table.Rows.Add("ann");
            var data = new DataSet();
            data.Tables.Add(table);
            var package = new DataServicePackage { Command = "GetData", ID = Guid.NewGuid(), RefreshMode = RefreshMode.StoreWins, Result = new ResultInfo { OperationDone = true, Message = "ok", AdditionalData = data } };

            var copy = package.ToArray().ToDataServicePackage();

            Assert.Equal(package.ID, copy.ID);
            Assert.Equal(RefreshMode.StoreWins, copy.RefreshMode);
            Assert.True(copy.Result.OperationDone);
            Assert.Equal("ann", ((DataSet)copy.Result.AdditionalData).Tables["Players"].Rows[0]["Name"]);
            // A package without a Result writes a false presence flag and reads back with Result
            // null.
            Assert.Null(new DataServicePackage { Command = "GetSchema" }.ToArray().ToDataServicePackage().Result);
        }

        [Fact]
        public void ConnectionPoolReusesIdleRequestsAndStopsAtItsSize()
        {
            var pool = new HttpConnectionPool(1);
            var request = pool.GetRequest("http://127.0.0.1/a");
            // With a pool size of 1, the idle request is handed out again for any URL, and its Url
            // is changed to the new one.
            Assert.Same(request, pool.GetRequest("http://127.0.0.1/b"));
            Assert.Equal("http://127.0.0.1/b", request.Url);
            request.IsSendingMessage = true;
            // Once that request is marked as sending, nothing is idle and there is no room left,
            // so the pool returns null rather than a second request.
            Assert.Null(pool.GetRequest("http://127.0.0.1/c"));
        }

        [Fact]
        public void ZentanexPackageManagerJoinsASplitMessageAndSplitsTwoInOneRead()
        {
            var message = new ZentanexMessage { CommandName = "Chat" };
            message.Properties.Add("text", "hi");
            var bytes = message.ToArray();
            var manager = new ZentanexPackageManager();

            // The message is fed as 1 byte, then 4, then the rest, and the empty results show that
            // nothing is returned before the whole message is in.
            Assert.Empty(manager.AddToQueue(bytes.Take(1).ToArray()));
            Assert.Empty(manager.AddToQueue(bytes.Skip(1).Take(4).ToArray()));
            var joined = manager.AddToQueue(bytes.Skip(5).ToArray());
            // Two whole messages in one buffer come back as two messages from a single call.
            var both = manager.AddToQueue(bytes.Concat(bytes).ToArray());

            Assert.Equal("hi", ((ZentanexMessage)joined.Single()).Properties["text"]);
            Assert.Equal(2, both.Length);
        }
    }
}
