// Stand-in for Amazon S3, which no machine here has: an HTTP server on the address it is given
// (127.0.0.1; the code reaches it through the s3ServiceUrl setting) that answers path-style object
// reads, GET and HEAD /bucket/key, from the files under its folder (folder/bucket/key), and a
// NoSuchKey error for a key that has no file; PUT /bucket/key stores the object in that file (an
// aws-chunked body is taken out of its chunks).
using System;
using System.IO;
using System.Net;
using System.Text;

namespace S3StandIn
{
    public class S3StandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public S3StandIn(string address, string folder)
        {
            this.folder = folder;
            listener.Prefixes.Add(address);
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Serve, null);
            }
            catch (Exception)
            {
                return;
            }
            using (var response = context.Response)
            {
                var key = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                var path = Path.Combine(folder, key.Replace('/', Path.DirectorySeparatorChar));
                if (context.Request.HttpMethod == "PUT")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, ReadObject(context.Request));
                    var written = new FileInfo(path);
                    response.Headers["ETag"] = "\"" + written.Length + "-" + written.LastWriteTimeUtc.Ticks + "\"";
                    return;
                }
                if (!File.Exists(path))
                {
                    var error = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>NoSuchKey</Code><Message>The specified key does not exist.</Message><Key>" + key + "</Key></Error>");
                    response.StatusCode = 404;
                    response.ContentType = "application/xml";
                    response.OutputStream.Write(error, 0, error.Length);
                    return;
                }
                var file = new FileInfo(path);
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = file.Length;
                response.Headers["ETag"] = "\"" + file.Length + "-" + file.LastWriteTimeUtc.Ticks + "\"";
                response.Headers["Last-Modified"] = file.LastWriteTimeUtc.ToString("R");
                if (context.Request.HttpMethod == "GET")
                {
                    using (var stream = file.OpenRead())
                    {
                        stream.CopyTo(response.OutputStream);
                    }
                }
            }
        }

        /// <summary>
        /// The body, or with aws-chunked encoding the data of its chunks ("size;signature" line,
        /// data, CRLF; a chunk of size 0 ends it).
        /// </summary>
        private static byte[] ReadObject(HttpListenerRequest request)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            if ((request.Headers["Content-Encoding"] ?? "").IndexOf("aws-chunked") < 0)
            {
                return body.ToArray();
            }
            var data = new MemoryStream();
            var bytes = body.ToArray();
            var position = 0;
            while (true)
            {
                var lineEnd = Array.IndexOf(bytes, (byte)'\n', position);
                var size = Convert.ToInt32(Encoding.ASCII.GetString(bytes, position, lineEnd - position).Split(';')[0].Trim(), 16);
                if (size == 0)
                {
                    return data.ToArray();
                }
                data.Write(bytes, lineEnd + 1, size);
                position = lineEnd + 1 + size + 2;
            }
        }
    }
}
