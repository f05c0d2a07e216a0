using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Zentanex.Unity.Communication.Client.Contracts;
using Zentanex.Unity.Communication.Client.Internals;
using Zentanex.Unity.Communication.Client.Models;

namespace Zentanex.Unity.Communication.Client
{
    /// <summary>
    /// Queues HTTP requests and starts them from the scene update. At most
    /// ThreadManager.MaxThreadCount requests are in flight at once.
    /// </summary>
    public class HttpClient
    {
        protected static HttpClient currentHttpClient;
        /// <summary>
        /// The first call creates the shared instance, and later calls return the same object.
        /// </summary>
        public static HttpClient CreateInstance()
        {
            if (currentHttpClient == null)
                currentHttpClient = new HttpClient();
            return currentHttpClient;
        }

        protected static HttpConnectionPool connectionPool;
        protected List<HttpRequest> requests = new List<HttpRequest>();
        protected Queue requestQueue = new Queue();
        
        public event EventHandler<HttpRequestErrorEventArgs> Error;
        /// <summary>
        /// Its value of 30 is passed to the pool once, in the static constructor. The in-flight
        /// limit used below is ThreadManager.MaxThreadCount, not this value.
        /// </summary>
        public static int MaxThreadCount { get; set; }
        static HttpClient()
        {
            MaxThreadCount = 30;
            connectionPool = new HttpConnectionPool(MaxThreadCount);
        }

        protected HttpClient()
        {
            CommunicationManager.SceneUpdate += new EventHandler(CommunicationManager_SceneUpdate);
        }
        #region Sender
        /// <summary>
        /// Finished requests are retired before queued ones are started, so slots freed this frame
        /// are reused in the same frame.
        /// </summary>
        void CommunicationManager_SceneUpdate(object sender, EventArgs e)
        {
            // A copy is taken so that requests can be removed from the list while looping.
            var list = requests.Where(request => request.Finished).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var request = list[i];
                    requests.Remove(request);
                    request.Dispose();
                    // Frees the slot counted at the matching increment below. The two must stay
                    // paired, or the limit drifts.
                    ThreadManager.CurrentThreadCount--;
            }

            // With a limit of 20 and 25 queued requests, 20 start this frame and the other 5 wait
            // until earlier ones finish.
            while (ThreadManager.CurrentThreadCount < ThreadManager.MaxThreadCount && requestQueue.Count != 0)
            {
                var currentRequest = requestQueue.Dequeue() as HttpRequest;
                Action<HttpResponse> requestCallback = result =>
                                          {
                                              // Any status other than 200 raises Error. Only
                                              // String requests still get their callback, with the
                                              // response text. Other types get no callback at all.
                                              if (result.Status != 200)
                                              {
                                                  RaiseRequestError(result.Status, result.StringContent);
                                                  if (result.Request.ResponseType == HttpResponseTypes.String)
                                                      result.Request.StringCallBack(result.StringContent);
                                              }
                                              else
                                              {
                                                  switch (result.Request.ResponseType)
                                                  {
                                                      case HttpResponseTypes.Bytes:
                                                          {
                                                              result.Request.BytesCallBack(result.Data);
                                                              break;
                                                          }
                                                      case HttpResponseTypes.Image:
                                                          {
                                                              // The base ProcessImageResponse does nothing, so
                                                              // image callbacks run only through UnityHttpClient.
                                                              ProcessImageResponse(result);
                                                              break;
                                                          }
                                                      case HttpResponseTypes.String:
                                                          {
                                                              result.Request.StringCallBack(result.StringContent);
                                                              break;
                                                          }
                                                      case HttpResponseTypes.XML:
                                                          {
                                                              XmlDocument document = new XmlDocument();
                                                              // With no resolver, loading does not fetch external
                                                              // DTDs or entities named in the document.
                                                              document.XmlResolver = null;
                                                              MemoryStream docStream = new MemoryStream(result.Data);
                                                              document.Load(docStream);
                                                              docStream.Close();
                                                              result.Request.XMLCallBack(document);
                                                              break;
                                                          }
                                                      // Reached only for status 200, so a POST callback
                                                      // never sees a failed response.
                                                      case HttpResponseTypes.Response:
                                                          {
                                                              result.Request.ResponseCallback(result);
                                                              break;
                                                          }
                                                  }
                                              }
                                          };

                // The request is sent first and only then tracked and counted, so it occupies a
                // slot until it reports Finished.
                currentRequest.SendRequestAsync(requestCallback);
                requests.Add(currentRequest);
                ThreadManager.CurrentThreadCount++;
            }
        }
        protected virtual void RaiseRequestError(int status, string responseText)
        {
            if (Error != null)
            {
                Error(this, new HttpRequestErrorEventArgs { Status = status, ResponseText = responseText });
            }
        }

        protected virtual void ProcessImageResponse(HttpResponse result)
        {
        }
        #endregion

        #region Get Apis

        /// <summary>
        /// Send a http get request to download the content of the specified Url.
        /// </summary>
        /// <param name="url">The Url of the resources.</param>
        /// <param name="callBack">the call back function invoked after the bytes is received from server</param>
        public void BeginGetHttpContent(string url, Action<byte[]> callBack)
        {
            // The Begin methods only enqueue. Nothing is sent before the next scene update.
            requestQueue.Enqueue(new HttpRequest
                                 {
                                     Url = url, 
                                     BytesCallBack = callBack, 
                                     ResponseType = HttpResponseTypes.Bytes, 
                                     Method = WebRequestMethods.Get
                                 });
        }

        /// <summary>
        /// Send a http get request to download the content of the specified Url.
        /// </summary>
        /// <param name="url">The Url of the resources.</param>
        /// <param name="callBack">the call back function invoked after the bytes is received from server</param>
        public void BeginGetHttpContent(string url, Action<string> callBack)
        {
            requestQueue.Enqueue(new HttpRequest
                                 {
                                     Url = url,
                                     StringCallBack = callBack,
                                     ResponseType = HttpResponseTypes.String,
                                     Method = WebRequestMethods.Get
                                 });
        }
        /// <summary>
        /// Send a http get request to download the content of the specified Url.
        /// </summary>
        /// <param name="url">The Url of the resources.</param>
        /// <param name="callBack">the call back function invoked after the bytes is received from server</param>
        public void BeginGetHttpContent(string url, Action<XmlDocument> callBack)
        {
            requestQueue.Enqueue(new HttpRequest
                                 {
                                     Url = url,
                                     XMLCallBack = callBack,
                                     ResponseType = HttpResponseTypes.XML,
                                     Method = WebRequestMethods.Get
                                 });
        }
        #endregion

        #region Post Apis
        /// <summary>
        /// Send a http post request with the specified data to the specified Url.
        /// </summary>
        /// <param name="url">The Url of the resources.</param>
        /// <param name="buffer">the bytes to bu send</param>
        /// <param name="responseCallback">the call back function invoked after the bytes is received from server</param>
        public void BeginPost(string url, byte[] buffer, Action<HttpResponse> responseCallback)
        {
            // A POST always uses the Response type, so the callback receives the whole
            // HttpResponse.
            requestQueue.Enqueue(new HttpRequest
                                 {
                                     Url = url,
                                     ResponseCallback = responseCallback,
                                     ResponseType = HttpResponseTypes.Response,
                                     Method = WebRequestMethods.Post,
                                     Data = buffer
                                 });
        }
        /// <summary>
        /// Send a http post request with the specified message to the specified Url.
        /// </summary>
        /// <param name="url">The Url of the resources.</param>
        /// <param name="message">the message entity to bu send</param>
        /// <param name="responseCallback">the call back function invoked after the bytes is received from server</param>
        public void BeginPost(string url, IMessage message, Action<HttpResponse> responseCallback)
        {
            BeginPost(url, message.ToArray(), responseCallback);
        }
        #endregion
    }
}
