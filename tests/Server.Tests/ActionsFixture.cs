// Shared by the tests of the scheduled, mail and import jobs: the S3 stand-in (objects under s3/
// beside the tests), the pickup folder of the mails, and what the database stand-in logged and the
// mails sent while one test ran.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Server.Tests
{
    [CollectionDefinition("Actions")]
    public class ActionsCollection : ICollectionFixture<ActionsFixture>
    {
    }

    public class ActionsFixture : IDisposable
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly S3StandIn.S3StandIn s3;

        public ActionsFixture()
        {
            // Starts System.Web and puts the test's own configuration back (see Waf).
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Waf).TypeHandle);
            s3 = new S3StandIn.S3StandIn(ConfigurationManager.AppSettings["s3ServiceUrl"], Path.Combine(Folder, "s3"));
            Directory.CreateDirectory(Path.Combine(Folder, "mail"));
            s3.Start();
        }

        public void Dispose()
        {
            s3.Dispose();
        }
    }

    [Collection("Actions")]
    public abstract class ActionsTest
    {
        protected static readonly string ConnectionString = ConfigurationManager.AppSettings["connectionString"];
        private static readonly string LogPath = Path.Combine(ActionsFixture.Folder, "Actions.db.log");
        private readonly long logStart = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
        private readonly string[] oldMails = Directory.GetFiles(Path.Combine(ActionsFixture.Folder, "mail"));

        /// <summary>
        /// What the database stand-in logged since the test began.
        /// </summary>
        protected string Log()
        {
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = logStart;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// The mails sent to the address since the test began, each as its text.
        /// </summary>
        protected List<string> Mails(string to)
        {
            return Directory.GetFiles(Path.Combine(ActionsFixture.Folder, "mail")).Except(oldMails).Select(File.ReadAllText)
                .Where(m => Regex.IsMatch(m, "^To: .*" + Regex.Escape(to), RegexOptions.Multiline)).ToList();
        }

        protected static void PutObject(string key, string text)
        {
            var path = Path.Combine(ActionsFixture.Folder, "s3", ConfigurationManager.AppSettings["AWSBucketName"], key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }
}
