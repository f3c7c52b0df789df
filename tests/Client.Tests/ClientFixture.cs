using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dradelor.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests
{
    [CollectionDefinition("client")]
    public class ClientCollection : ICollectionFixture<ClientFixture>
    {
    }

    /// <summary>
    /// Runs the web server stand-in on the address of the test settings, with a fresh data folder,
    /// and points the device stand-in at a fresh device folder.
    /// </summary>
    public class ClientFixture : IDisposable
    {
        /// <summary>
        /// These folders sit at fixed places under the temp path and are the same on every run.
        /// Reset deletes them with all their contents, so nothing else should be kept there.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "dradelor-tests", "data");
        public readonly string Device = Path.Combine(Path.GetTempPath(), "dradelor-tests", "device");
        private readonly CloudPatServer.CloudPatServer server;

        public ClientFixture()
        {
            // Reads the client's settings before System.Web (used by Options) takes over the
            // configuration of the test domain.
            Assert.NotNull(Constants.ServerUrl + Constants.InputDirectory);
            server = new CloudPatServer.CloudPatServer("http://127.0.0.1:18780/", Data);
            server.Start();
        }

        /// <summary>
        /// Call this at the start of each test. Delete followed by CreateDirectory leaves both
        /// folders empty, and setting VIEWER_EDIT to null removes that variable from the process.
        /// </summary>
        public void Reset()
        {
            foreach (var folder in new[] { Data, Device })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
            Environment.SetEnvironmentVariable("DEVICE_FOLDER", Device);
            Environment.SetEnvironmentVariable("VIEWER_EDIT", null);
        }

        public string Put(string relativePath, string content)
        {
            return Put(relativePath, System.Text.Encoding.UTF8.GetBytes(content));
        }

        public string Put(string relativePath, byte[] content)
        {
            // Creates any missing parent folders and overwrites an existing file. For example,
            // Put("a/b.txt", "x") writes the single byte x to a/b.txt under Data and returns that
            // full path.
            var path = Path.Combine(Data, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        public string DeviceFile(string relativePath, byte[] content)
        {
            var path = Path.Combine(Device, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        public List<string> Requests()
        {
            var log = Path.Combine(Data, "received", "requests.log");
            // Gives an empty list when the log does not exist yet, for example right after Reset
            // before any request has been made.
            return File.Exists(log) ? File.ReadAllLines(log).ToList() : new List<string>();
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    /// <summary>
    /// The user at the prompts: answers each prompt with the next scripted choice (and runs the
    /// action given with it), and locates the given folder.
    /// </summary>
    public class ScriptedUser : IInformResponseView, ILocateDirectoryView
    {
        /// <summary>
        /// Entries are used in order, one per prompt; the action of an entry runs before its choice
        /// becomes CurrenUserChoise.
        /// </summary>
        public readonly Queue<Tuple<UserChoises, Action>> Choices = new Queue<Tuple<UserChoises, Action>>();
        public readonly List<string> Prompts = new List<string>();
        public string Located = "";

        public ScriptedUser Then(UserChoises choice, Action action = null)
        {
            Choices.Enqueue(Tuple.Create(choice, action));
            return this;
        }

        public UserChoises CurrenUserChoise { get; private set; }
        public string Directory { get; private set; }

        public void InformAndExitRetry(string headerMsg, string infoMsg) => Answer(headerMsg);
        public void InformAndClose(string headerMsg, string infoMsg) => Answer(headerMsg);
        public void InformAndExitRetryClickable(string headerMsg, string infoMsg, string link) => Answer(headerMsg + "|" + link);
        public void InformAndExitExport(string headerMsg, string infoMsg) => Answer(headerMsg);
        public void InformAndExit(string headerMsg, string infoMsg) => Answer(headerMsg);

        public void LocateDirectory()
        {
            Directory = Located;
        }

        private void Answer(string prompt)
        {
            Prompts.Add(prompt);
            // Dequeue throws InvalidOperationException when no choice is left, so a prompt the
            // test did not script fails it. The prompt is added to Prompts first, so it still
            // appears there.
            var next = Choices.Dequeue();
            next.Item2?.Invoke();
            CurrenUserChoise = next.Item1;
        }
    }

    /// <summary>
    /// A Controller joined as MainForm joins it, with the events it raised.
    /// </summary>
    public class Run
    {
        public readonly ScriptedUser User = new ScriptedUser();
        public readonly Controller Controller;
        public readonly List<string> Events = new List<string>();
        public ReturnEventArgs Result;
        public Exception Error;

        public Run(string query)
        {
            Controller = new Controller(new UIManager { InformResponseView = User, LocateDirectoryView = User }, query);
            // Events keeps the order in which the events were raised; for example, Notify followed
            // by Success gives ["Notify:msg", "Success"]. Result holds the arguments of the last
            // Success or Exit.
            Controller.Success += (s, e) => { Result = e; Events.Add("Success"); };
            Controller.Exit += (s, e) => { Result = e; Events.Add("Exit"); };
            Controller.Error += (s, e) => { Error = ((ControllerEventArgs)e).ControllerException; Events.Add("Error"); };
            Controller.Notify += (s, e) => Events.Add("Notify:" + e.NotifyMsg);
            Controller.Hide += (s, e) => Events.Add("Hide");
            Controller.Show += (s, e) => Events.Add("Show");
            Controller.InitializingDevice += (s, e) => Events.Add("InitializingDevice");
            Controller.UploadStarted += (s, e) => Events.Add("UploadStarted");
        }
    }
}
