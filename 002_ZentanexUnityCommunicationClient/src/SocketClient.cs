using System;
using System.Net.Sockets;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using Zentanex.Unity.Communication.Client.Contracts;

namespace Zentanex.Unity.Communication.Client
{
    /// <summary>
    /// Keeps one TCP socket. Received messages are queued by the receive callback and raised as
    /// NewMessage only from the CommunicationManager.SceneUpdate handler.
    /// </summary>
    public class SocketClient : IDisposable
    {
        #region Events Declarations
        public event EventHandler ConnectionStateChanged;
        public event EventHandler<NewSocketMessageEventArgs> NewMessage;
        public event EventHandler<SocketErrorEventArgs> SocketErrorOccured;
        #endregion
        #region SocketArgs Declarations
        private Socket clientSocket;
        private SocketAsyncEventArgs sendArgs = new SocketAsyncEventArgs();
        private SocketAsyncEventArgs receiveArgs = new SocketAsyncEventArgs();
        private SocketAsyncEventArgs connectArgs = new SocketAsyncEventArgs();
        #endregion
        #region Client Variables Declaration
        /// <summary>
        /// Holds 1024 bytes per receive. A longer message arrives over several completions and is
        /// joined by the package manager.
        /// </summary>
        private byte[] receiveBuffer = new byte[1024];
        
        private ManualResetEvent waitForConnectionSignal = new ManualResetEvent(false);
        private PackageManagerBase packageManager;
        private Action connectedCallback;
        #endregion
        #region SocketStatus Properties
        public bool Connected
        {
            get { return clientSocket != null && clientSocket.Connected; }
        }
        #endregion
        /// <summary>
        /// Filled by the receive completion and drained in CommunicationManager_SceneUpdate, which
        /// run on different threads, so the queue is synchronized. Only whole messages returned by
        /// the package manager are queued.
        /// </summary>
        private Queue messageQueue = Queue.Synchronized(new Queue());
        public Queue Message { get { return messageQueue; } }
        #region Constructor
        public SocketClient()
        {
            packageManager = new ZentanexPackageManager();
            Init();
        }

        /// <summary>
        /// Contructs a new socket.
        /// </summary>
        /// <param name="packageManagerType">the package manager</param>
        public SocketClient(Type packageManagerType)
        {
            packageManager = (PackageManagerBase)Activator.CreateInstance(packageManagerType);
            Init();
        }
        /// <summary>
        /// Used to Initialize Socket.
        /// </summary>
        private void Init()
        {
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // 设置sendArgs的Complete事件处理
            sendArgs.Completed += new EventHandler<SocketAsyncEventArgs>(sendArgs_Completed);
            CommunicationManager.SceneUpdate += new EventHandler(CommunicationManager_SceneUpdate);
        }
        #endregion
        #region Connect
        /// <summary>
        /// Used to connect to the specified ip using the specified port.
        /// </summary>
        /// <param name="ip">The ip of the socket.</param>
        /// <param name="port">The Listening port of the socket.</param>
        public void Connect(IPAddress ip, int port)
        {
            connectArgs.Completed += new EventHandler<SocketAsyncEventArgs>(connectArgs_Completed);
            connectArgs.RemoteEndPoint = new IPEndPoint(ip, port);
            // A connect that completes at once raises no Completed, so its handler is called here.
            if (!clientSocket.ConnectAsync(connectArgs))
                connectArgs_Completed(this, connectArgs);
        }

        public void Disconnect()
        {
            
            clientSocket.Close();

        }

        private void connectArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                if (ConnectionStateChanged != null)
                {
                    ConnectionStateChanged(this, new EventArgs());
                }
                // Receiving starts only after the ConnectionStateChanged handlers have returned.
                StartListen();
            }
            else
            {
                RaiseSocketError(e.SocketError);
                Disconnect();
            }
        }

        #endregion
        #region Receive
        private void CommunicationManager_SceneUpdate(object sender, EventArgs e)
        {
            // While no NewMessage handler is attached, messages stay queued. They are delivered on
            // the first scene update after one subscribes. A client disposed by an earlier handler
            // of the same update has no queue left.
            while (messageQueue != null && messageQueue.Count != 0 && NewMessage != null)
            {
                var message = messageQueue.Dequeue();
                NewMessage(this, new NewSocketMessageEventArgs { Message = message });
            }
        }

        /// <summary>
        /// Listen startup and begin to receive incoming data.
        /// </summary>
        private void StartListen()
        {
            // On success the handler re-arms itself with the same receiveArgs, so one receive is
            // outstanding at a time. A 0-byte receive means the peer has closed: the socket is
            // closed and ConnectionStateChanged is raised instead of re-arming. A receive that
            // completes at once raises no Completed, so its handler is queued to the thread pool.
            EventHandler<SocketAsyncEventArgs> received = null;
            received = (sender, e) =>
                {
                    if (e.SocketError == SocketError.Success)
                    {
                        var messages = packageManager.AddToQueue(e.Buffer,0, e.BytesTransferred);
                        foreach (var message in messages)
                            messageQueue.Enqueue(message);
                        if (e.BytesTransferred == 0)
                        {
                            Disconnect();
                            if (ConnectionStateChanged != null)
                            {
                                ConnectionStateChanged(this, new EventArgs());
                            }
                        }
                        else if (clientSocket.Connected && !clientSocket.ReceiveAsync(receiveArgs))
                        {
                            ThreadPool.QueueUserWorkItem(state => received(this, receiveArgs));
                        }
                    }
                    else
                    {
                        RaiseSocketError(e.SocketError);
                        Disconnect();
                    }
                };
            receiveArgs.Completed += received;
            receiveArgs.SetBuffer(receiveBuffer, 0, receiveBuffer.Length);
            if (!clientSocket.ReceiveAsync(receiveArgs))
                received(this, receiveArgs);
        }
        #endregion
        #region Send
        /// <summary>
        /// Used to Send a message to server.
        /// </summary>
        /// <param name="message">the message object</param>
        public void SendMessage(IMessage message)
        {
            SendMessage(message.ToArray());
        }

        /// <summary>
        /// Used to Send a message to server.
        /// </summary>
        /// <param name="buffer">the bytes to be send</param>
        public void SendMessage(byte[] buffer)
        {
            // sendArgs is shared, so each call replaces the buffer. When the socket is not
            // connected, nothing is sent and no error is raised.
            sendArgs.SetBuffer(buffer, 0, buffer.Length);
            if (clientSocket.Connected && !clientSocket.SendAsync(sendArgs))
            {
                sendArgs_Completed(this, sendArgs);
            }
        }

        private void sendArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError != SocketError.Success)
            {
                RaiseSocketError(e.SocketError);
                Disconnect();
            }
        }
        #endregion
        #region EventHandlers
        /// <summary>
        /// Raised from socket completion callbacks, not from the scene update, so handlers may run
        /// off the frame update thread.
        /// </summary>
        private void RaiseSocketError(SocketError error)
        {
            if (SocketErrorOccured != null)
            {
                SocketErrorOccured(this, new SocketErrorEventArgs { SocketError = error });
            }
        }
        #endregion
        #region Members of IDisposable
        /// <summary>
        /// Closes the socket, leaves the scene update, then releases the event args, the buffer and
        /// the message queue. The instance cannot be used afterwards.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            CommunicationManager.SceneUpdate -= CommunicationManager_SceneUpdate;

            connectArgs.Dispose();
            sendArgs.Dispose();
            receiveArgs.Dispose();
            receiveBuffer = null;

            messageQueue.Clear();
            messageQueue = null;
            GC.Collect();
        }
        #endregion
    }
}
