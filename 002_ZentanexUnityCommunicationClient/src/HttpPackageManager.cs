/*
 * Turns the bytes queued by PackageManagerBase into HttpResponse objects. Each pass looks for the
 * blank line that ends the headers, parses the status line and headers, then asks ReadBody for the
 * body. A complete response is kept and its bytes are dequeued. The loop stops at the first
 * response still missing data and leaves it queued for the next AddToQueue call.
 */
namespace Zentanex.Unity.Communication.Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Zentanex.Unity.Communication.Client.Models;

    public class HttpPackageManager : PackageManagerBase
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
                // Takes the second space-separated field of the status line, so HTTP/1.1 200 OK
                // gives 200.
                int status = int.Parse(line.Split(' ')[1]);
                response.status = status;
                while (line != null)
                {
                    line = tr.ReadLine();
                    if (line != null)
                        // A repeated header keeps its last value; a value may hold colons.
                        response.Headers[line.Substring(0, line.IndexOf(':')).ToLower()] = line.Substring(line.IndexOf(':') + 1);
                }
                byte[] body;
                // The body starts just after the CRLF CRLF, four bytes past headersEnd.
                int end = ReadBody(buffer, headersEnd + 4, response.Headers, out body);
                if (end == -1)
                {
                    break;
                }
                response.Data = body;

                responselist.Add(response);

                // end counts from the front of the queue, so dequeuing end bytes removes exactly
                // this response, headers included.
                for (int i = 0; i < end; i++)
                {
                    this.messageQueue.Dequeue();
                }
            }
            return responselist.ToArray();
        }

        /// <summary>
        /// Reads the body that starts at start: Content-Length bytes, or the chunks of a chunked
        /// response (without trailers). A response with neither has an empty body. Returns the
        /// index just past the body, or -1 while it has not all arrived.
        /// </summary>
        internal static int ReadBody(byte[] buffer, int start, Dictionary<string, string> headers, out byte[] body)
        {
            body = new byte[0];
            string value;
            if (headers.TryGetValue("content-length", out value))
            {
                // Header values keep the space after the colon, and int.Parse accepts that leading
                // whitespace.
                int length = int.Parse(value);
                if (start + length > buffer.Length)
                    return -1;
                body = buffer.Skip(start).Take(length).ToArray();
                return start + length;
            }
            // Content-Length takes precedence over chunked encoding. With neither header the body
            // is empty and the index right after the headers is returned.
            if (!headers.TryGetValue("transfer-encoding", out value) || value.Trim().ToLower() != "chunked")
            {
                return start;
            }
            List<byte> chunks = new List<byte>();
            while (true)
            {
                int lineEnd = start;
                while (lineEnd + 1 < buffer.Length && (buffer[lineEnd] != '\r' || buffer[lineEnd + 1] != '\n'))
                    lineEnd++;
                if (lineEnd + 1 >= buffer.Length)
                    return -1;
                // The size line is hexadecimal and may carry extensions after a semicolon, which
                // are dropped. next is where the following size line starts: past this line's
                // CRLF, the chunk data and its trailing CRLF.
                int size = Convert.ToInt32(Encoding.ASCII.GetString(buffer, start, lineEnd - start).Split(';')[0].Trim(), 16);
                int next = lineEnd + 2 + size + 2;
                if (next > buffer.Length)
                    return -1;
                chunks.AddRange(buffer.Skip(lineEnd + 2).Take(size));
                // Example: the bytes 5, CRLF, hello, CRLF, 0, CRLF, CRLF read from index 0 give
                // size 5 and next 10. The second line then gives size 0 at lineEnd 11, so 15 is
                // returned and the body is hello.
                if (size == 0)
                {
                    body = chunks.ToArray();
                    return lineEnd + 4;
                }
                start = next;
            }
        }
    }
}
