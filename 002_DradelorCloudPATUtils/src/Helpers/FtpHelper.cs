/*
 * Puts folders and files on an SFTP server through SSH.NET's SftpClient. Every public call opens
 * its own client through Connect and disposes it when the call ends, so the only state kept
 * between calls is the five settings. Those settings must be filled in before the first call.
 * CreateFolder lets its errors through, while the upload methods turn any failure, including a
 * failed connect, into false.
 */
using System;
using System.IO;
using System.Text;
using Renci.SshNet;

namespace Dradelor.CloudPAT.Utils.Helpers
{
    /// <summary>
    /// Writes folders and files on an SFTP server; each call connects, trying up to
    /// ConnectionRetries times, and disconnects.
    /// </summary>
    public class FtpHelper
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public int ConnectionRetries { get; set; }

        /// <summary>
        /// Creates the folder and any missing parent of it.
        /// </summary>
        public void CreateFolder(string folder)
        {
            using (var client = Connect())
            {
                // The path is always rebuilt from the root, whether or not the folder starts with
                // a slash, and empty parts are skipped. For example, "a//b/" gives "/a" and then
                // "/a/b", and each is created only if it is missing; an empty folder creates
                // nothing but still connects.
                var path = string.Empty;
                foreach (var part in folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    path += "/" + part;
                    if (!client.Exists(path))
                    {
                        client.CreateDirectory(path);
                    }
                }
            }
        }

        public bool TryStringUpload(string content, string fileName, string folder)
        {
            // The text becomes UTF-8 bytes with no byte order mark, and the stream starts at
            // position 0. It is disposed only after the upload has finished.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(content)))
            {
                return TryStreamUpload(stream, fileName, folder);
            }
        }

        /// <summary>
        /// False when the upload failed.
        /// </summary>
        public bool TryStreamUpload(Stream stream, string fileName, string folder)
        {
            try
            {
                using (var client = Connect())
                {
                    // Only trailing slashes are trimmed, so "up/" and "f.txt" give "up/f.txt", and
                    // an empty folder gives "/f.txt". The folder is not created here, so
                    // CreateFolder must be called first for a new one.
                    client.UploadFile(stream, folder.TrimEnd('/') + "/" + fileName);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private SftpClient Connect()
        {
            var attempt = 0;
            while (true)
            {
                var client = new SftpClient(Host, Port, User, Password);
                try
                {
                    client.Connect();
                    return client;
                }
                catch (Exception)
                {
                    client.Dispose();
                    // A ConnectionRetries of zero or less still makes one attempt. With 3, the
                    // third failed connect rethrows. There is no wait between attempts, and each
                    // failed client is disposed before a new one is made.
                    if (++attempt >= Math.Max(1, ConnectionRetries))
                    {
                        throw;
                    }
                }
            }
        }
    }
}
