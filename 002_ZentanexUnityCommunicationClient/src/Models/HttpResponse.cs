/*
 * Holds one parsed HTTP response: the status line, the headers as the package managers stored them
 * (names lower-cased), the body bytes and the request it answers.
 */
namespace Zentanex.Unity.Communication.Client.Models
{
    using System.Collections.Generic;
    using System.Text;
    using Zentanex.Unity.Communication.Client.Contracts;

    public class HttpResponse{
        internal string responseLine;

        private Dictionary<string, string> headers;

        public string ResponseLine
        {
            get
            {
                return responseLine;
            }
        }

        public Dictionary<string, string> Headers
        {
            get {
                return headers;
            }
            set {
                headers = value;
            }
        }

        public byte[] Data { get; set; }

        public T GetData<T>() where T : IResponseMessage, new()
        {
            T d = new T();
            // T decodes the body itself through FillData, and a new T is built on each call.
            d.FillData(this.Data);
            return d;
        }

        internal int status;

        /// <summary>
        /// Stays 0 for responses made from socket errors and for those built by
        /// DataClientPackageManager.
        /// </summary>
        public int Status
        {
            get { return status; }
        }

        public HttpRequest Request { get; set; }

        public string StringContent
        {
            get
            {
                return Encoding.UTF8.GetString(Data);
            }
        }

        
    }
}
