/*
 * Adds image downloads to HttpClient. A GET queued with the Image response type comes back through
 * the base scene-update dispatch, which calls ProcessImageResponse to decode the bytes into a
 * Texture2D for the caller's callback.
 */
using System;
using System.Net;
using UnityEngine;
using Zentanex.Unity.Communication.Client.Models;


namespace Zentanex.Unity.Communication.Client
{
    /// <summary>
    /// A class implements a http client.
    /// </summary>
    public class UnityHttpClient : HttpClient
    {
        /// <summary>
        /// Hides the base field, so this singleton is separate from the one
        /// HttpClient.CreateInstance returns. Each instance created registers its own scene-update
        /// handler.
        /// </summary>
        protected static UnityHttpClient currentHttpClient;
        private UnityHttpClient() : base()
        {
        }
        public static new UnityHttpClient CreateInstance()
        {
            if (currentHttpClient == null)
                currentHttpClient = new UnityHttpClient();
            return currentHttpClient;
        }

        protected override void ProcessImageResponse(HttpResponse result)
        {
            // LoadImage resizes the texture to the decoded image, so the 100x100 size does not
            // last.
            Texture2D texture = new Texture2D(100, 100);
            texture.LoadImage(result.Data);
            ((UnityHttpRequest)result.Request).ImageCallBack(texture);
        }
        public void BeginGetHttpContent(string url, Action<Texture2D> callBack)
        {
            requestQueue.Enqueue(new UnityHttpRequest
            {
                Url = url,
                ImageCallBack = callBack,
                ResponseType = HttpResponseTypes.Image,
                Method = WebRequestMethods.Get
            });
        }
    }
}
