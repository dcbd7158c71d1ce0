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
            Assert.True(IoC.Resolve<IAuthenticate>().AuthenticateUser("alice", "secret").Result);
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
