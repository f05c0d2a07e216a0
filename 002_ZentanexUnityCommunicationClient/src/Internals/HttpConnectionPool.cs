/*
 * Hands out HttpRequest objects up to a fixed count. It reuses any request that is not currently
 * sending before it creates a new one. A reused request gets the new Url but keeps its other
 * settings, such as Method, Data and headers.
 */
namespace Zentanex.Unity.Communication.Client.Internals
{
    using System.Collections.Generic;
    using System.Linq;
    using Zentanex.Unity.Communication.Client.Models;

    public class HttpConnectionPool
    {
        private int maxPoolSize;

        public int MaxPoolSize
        {
            get { return maxPoolSize; }
            set { maxPoolSize = value; }
        }

        public HttpConnectionPool(int maxPoolSize)
        {
            this.maxPoolSize = maxPoolSize;
        }

        private List<HttpRequest> httpRequests = new List<HttpRequest>();

        public HttpRequest GetRequest(string url)
        {
            HttpRequest hr = httpRequests.FirstOrDefault(r => !r.IsSendingMessage);
            if (hr != null)
            {
                hr.Url = url;
                return hr;
            }
            else if (httpRequests.Count < maxPoolSize)
            {
                hr = new HttpRequest() { Url = url };
                httpRequests.Add(hr);
                return hr;
            }
            // Null when no request is idle and the pool already holds MaxPoolSize requests.
            return null;
        }
    }
}
