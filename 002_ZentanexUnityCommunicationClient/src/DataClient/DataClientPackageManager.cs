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
                int i0 = s.IndexOf("\r\n\r\n");
                if (i0 == -1)
                {
                    break;
                }

                TextReader tr = new StringReader(s.Substring(0, i0));
                string line = tr.ReadLine();

                HttpResponse response = new HttpResponse();
                response.Headers = new Dictionary<string, string>();
                response.responseLine = line;
                while (line != null)
                {
                    line = tr.ReadLine();
                    if (line != null)
                        response.Headers.Add(line.Split(':')[0].ToLower(), line.Split(':')[1]);
                }
                int contentlength = int.Parse(response.Headers["content-length"]);
                if (i0 + contentlength + 4 > buffer.Length)
                {
                    break;
                }
                response.Data = buffer.Skip(i0 + 4).Take(contentlength).ToArray();

                responselist.Add(response);

                for (int i = 0; i < i0 + contentlength + 4; i++)
                {
                    this.messageQueue.Dequeue();
                }
            }
            var packages = responselist.Select(r =>
            {
                return r.Data.ToDataServicePackage();
            }).ToArray();
            return packages;
        }
    }
}
