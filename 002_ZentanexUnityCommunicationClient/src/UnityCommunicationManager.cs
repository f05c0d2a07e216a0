/*
 * Unity front end for CommunicationManager: a MonoBehaviour whose per-frame Update first drives
 * the wrapped manager's Update and then raises its own static SceneUpdate event. Socket and
 * data-context calls go to the wrapped manager, while GetHttpClient returns
 * UnityHttpClient.CreateInstance instead.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Zentanex.Unity.Communication.Client;
using Zentanex.Unity.Communication.Client.Internals;
using Zentanex.Unity.Communication.Client.Models;
using Zentanex.Unity.Communication.Client.DataClient;
using UnityEngine;

public class UnityCommunicationManager : MonoBehaviour
{
    private CommunicationManager cm;
    public static event EventHandler SceneUpdate;
    private static Dictionary<string, DataContext> dataContexts = new Dictionary<string, DataContext>();
    private static UnityCommunicationManager currentInstance;
    public static UnityCommunicationManager CreateInstance()
    {
        if (currentInstance == null)
        {
            // Needs a main camera in the scene, because the component is placed on its GameObject.
            // cm is set right after AddComponent, before Unity first calls Update on the
            // component.
            currentInstance = Camera.main.gameObject.AddComponent<UnityCommunicationManager>();
            currentInstance.cm = new CommunicationManager();
        }
        return currentInstance;
    }
    
    public void Update()
    {
        // Each frame, subscribers of CommunicationManager.SceneUpdate run before this class's own
        // SceneUpdate subscribers.
        this.cm.Update();
        if (SceneUpdate != null)
        {
            SceneUpdate(this, new EventArgs());
        }
    }

    public SocketClient ConnectTcp(IPAddress ip, int port)
    {
        return this.cm.ConnectTcp(ip, port);
    }

    public UnityHttpClient GetHttpClient()
    {
        return UnityHttpClient.CreateInstance();
    }

    public DataContext CreateDataContext(string serviceUrl)
    {
        return this.cm.CreateDataContext(serviceUrl);
    }
}
