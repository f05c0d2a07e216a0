/*
 * Splits the received byte stream into HTTP responses the way HttpPackageManager does, but reads
 * no status code, and turns each body into a DataServicePackage. Each loop pass handles one
 * response, removes its bytes from the queue and starts again on what is left. A response whose
 * headers or body have not fully arrived stays queued for the next call.
 */
namespace Zentanex.Unity.Communication.Client.DataClient
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Models;
    public class DataClientPackageManager : PackageManagerBase
    {
        protected override object[] ProcessQueueToPackage()
        {
            List<HttpResponse> responselist = new List<HttpResponse>();

            while (true)
            {
                byte[] buffer = messageQueue.ToArray();
                string s = Encoding.UTF8.GetString(buffer);
                int headersEnd = s.IndexOf("\r\n\r\n");
                if (headersEnd == -1)
                {
                    break;
                }

                TextReader tr = new StringReader(s.Substring(0, headersEnd));
                string line = tr.ReadLine();

                HttpResponse response = new HttpResponse();
                response.Headers = new Dictionary<string, string>();
                response.responseLine = line;
                while (line != null)
                {
                    line = tr.ReadLine();
                    if (line != null)
                        // A repeated header keeps its last value; a value may hold colons.
                        response.Headers[line.Substring(0, line.IndexOf(':')).ToLower()] = line.Substring(line.IndexOf(':') + 1);
                }
                byte[] body;
                // ReadBody is shared with HttpPackageManager. A result of -1 means the body is
                // incomplete; otherwise end is the number of bytes to drop from the front of the
                // queue.
                int end = HttpPackageManager.ReadBody(buffer, headersEnd + 4, response.Headers, out body);
                if (end == -1)
                {
                    break;
                }
                response.Data = body;

                responselist.Add(response);

                for (int i = 0; i < end; i++)
                {
                    this.messageQueue.Dequeue();
                }
            }
            // Only the body bytes are passed on; the headers and response line are dropped here.
            var packages = responselist.Select(r =>
            {
                return r.Data.ToDataServicePackage();
            }).ToArray();
            return packages;
        }
    }
}
