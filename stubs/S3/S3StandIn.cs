// Stand-in for Amazon S3, which no machine here has: an HTTP server on the address it is given
// (127.0.0.1; the code reaches it through the s3ServiceUrl setting) that answers path-style object
// reads, GET and HEAD /bucket/key, from the files under its folder (folder/bucket/key), and a
// NoSuchKey error for a key that has no file; PUT /bucket/key stores the object in that file (an
// aws-chunked body is taken out of its chunks). An object sent in parts is stored too: POST ?uploads
// starts the upload, PUT ?partNumber=N&uploadId=U keeps part N under folder/.uploads/U, and
// POST ?uploadId=U joins the listed parts in part-number order into the object's file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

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
                var uploadId = context.Request.QueryString["uploadId"];
                if (context.Request.HttpMethod == "POST")
                {
                    var names = "<Bucket>" + key.Split('/')[0] + "</Bucket><Key>" + key.Substring(key.IndexOf('/') + 1) + "</Key>";
                    string answer;
                    if (uploadId == null)
                    {
                        uploadId = Guid.NewGuid().ToString("N");
                        Directory.CreateDirectory(Path.Combine(folder, ".uploads", uploadId));
                        answer = "<InitiateMultipartUploadResult>" + names + "<UploadId>" + uploadId + "</UploadId></InitiateMultipartUploadResult>";
                    }
                    else
                    {
                        var parts = XDocument.Load(context.Request.InputStream).Descendants().Where(e => e.Name.LocalName == "PartNumber").Select(e => int.Parse(e.Value)).OrderBy(n => n);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (var target = File.Create(path))
                        {
                            foreach (var part in parts)
                            {
                                using (var stream = File.OpenRead(Path.Combine(folder, ".uploads", uploadId, part.ToString())))
                                {
                                    stream.CopyTo(target);
                                }
                            }
                        }
                        Directory.Delete(Path.Combine(folder, ".uploads", uploadId), true);
                        answer = "<CompleteMultipartUploadResult>" + names + "<ETag>" + ETag(new FileInfo(path)) + "</ETag></CompleteMultipartUploadResult>";
                    }
                    var xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + answer);
                    response.ContentType = "application/xml";
                    response.OutputStream.Write(xml, 0, xml.Length);
                    return;
                }
                if (context.Request.HttpMethod == "PUT" && uploadId != null)
                {
                    path = Path.Combine(folder, ".uploads", uploadId, context.Request.QueryString["partNumber"]);
                }
                if (context.Request.HttpMethod == "PUT")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, ReadObject(context.Request));
                    response.Headers["ETag"] = ETag(new FileInfo(path));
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
                response.Headers["ETag"] = ETag(file);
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
        /// The stored file's entity tag: its length and last write time, quoted.
        /// </summary>
        private static string ETag(FileInfo file)
        {
            return "\"" + file.Length + "-" + file.LastWriteTimeUtc.Ticks + "\"";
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
