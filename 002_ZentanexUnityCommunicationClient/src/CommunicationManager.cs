/*
 * Holds shared entry points for TCP sockets, HTTP clients and data contexts, and relays each
 * Update call to the static SceneUpdate event, which every HttpRequest subscribes to. Nothing here
 * calls Update, so it must be driven from outside, for example by UnityCommunicationManager once
 * per frame.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Zentanex.Unity.Communication.Client;
using Zentanex.Unity.Communication.Client.Internals;
using Zentanex.Unity.Communication.Client.Models;
using Zentanex.Unity.Communication.Client.DataClient;

public class CommunicationManager
{
    public static event EventHandler SceneUpdate;
    /// <summary>
    /// Static, so every CommunicationManager shares this cache, including ones built without
    /// CreateInstance. A URL already seen returns the same DataContext.
    /// </summary>
    private static Dictionary<string, DataContext> dataContexts = new Dictionary<string, DataContext>();
    private static CommunicationManager currentInstance;
    public static CommunicationManager CreateInstance(){
        if(currentInstance == null){
            currentInstance = new CommunicationManager();
        }
        return currentInstance;
    }

    public void Update()
    {
        if (SceneUpdate != null)
        {
            SceneUpdate(this, new EventArgs());
        }
    }

    public SocketClient ConnectTcp(IPAddress ip, int port)
    {
        var sc = new SocketClient();
        sc.Connect(ip, port);
        return sc;
    }

    public HttpClient GetHttpClient()
    {
        return HttpClient.CreateInstance();
    }

    public DataContext CreateDataContext(string serviceUrl)
    {
        if (!dataContexts.ContainsKey(serviceUrl))
        {
            var dc = new DataContext(serviceUrl);
            dataContexts.Add(serviceUrl, dc);
        }
        return dataContexts[serviceUrl];
    }
}
