using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using CalroLia.Features.Authentication;
using CalroLia.Models;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalroLia.Tests
{
    /// <summary>
    /// Sets the program up as Program.Main does, against the server stand-in, with the files
    /// folders under a temporary folder, and signs in as alice.
    /// </summary>
    public static class TestProgram
    {
        private static readonly HttpClient Http = new HttpClient();
        private static bool _started;

        public static string Root { get; } = Path.Combine(Path.GetTempPath(), "calrolia-tests-" + Guid.NewGuid().ToString("N"));

        public static Uri Server => new Uri(ConfigurationManager.AppSettings["GalsaLiaOnlineApiUri"]);

        public static void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            Program.RemoteFeatureFlags = new RemoteFeatureFlags { IdentityEnabled = false, UnlockOnFileClose = true };
            IoC.Startup();
            Program.Path = Path.Combine(Root, "Files") + Path.DirectorySeparatorChar;
            Program.DesktopPath = Path.Combine(Root, "Desktop");
            Program.NotifyIcon = new NotifyIcon();
            Directory.CreateDirectory(Program.Path);
            Assert.True(Run(() => IoC.Resolve<IAuthenticate>().AuthenticateUser("alice", "secret")));
        }

        public static JToken Get(string path)
        {
            return JToken.Parse(Http.GetStringAsync(new Uri(Server, path)).Result);
        }

        public static HttpResponseMessage Post(string path, string json = "{}")
        {
            return Http.PostAsync(new Uri(Server, path), new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result;
        }

        /// <summary>
        /// Runs the program's asynchronous code off the test thread, as Program does, so that no
        /// continuation waits for a window's message loop on the blocked test thread.
        /// </summary>
        public static T Run<T>(Func<System.Threading.Tasks.Task<T>> work)
        {
            return System.Threading.Tasks.Task.Run(work).Result;
        }

        public static void Run(Func<System.Threading.Tasks.Task> work)
        {
            System.Threading.Tasks.Task.Run(work).Wait();
        }

        /// <summary>
        /// Waits up to the timeout for the condition, pumping the Windows Forms message queue.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (condition())
                {
                    return true;
                }

                Application.DoEvents();
                Thread.Sleep(100);
            }

            return condition();
        }
    }
}
