/*
 * Launches the server from stubs/ZalneniaServer as a child dotnet process on a free loopback port
 * and waits until its /stub/dump route answers. It then points the add-in at it through the static
 * API URL override and the PUSHER_URL variable. Get, Post, PostForm and Dump each open a new
 * WebClient and parse the reply as JSON. Build it before the add-in starts, since the redirection
 * happens in the constructor; disposing it kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalnenia.Tests
{
    /// <summary>
    /// Starts the server stand-in (stubs/ZalneniaServer, built with the solution) on a free port
    /// with the shipped seed and the given overrides, and points the add-in's API at it.
    /// </summary>
    sealed class StandInServer : IDisposable
    {
        private readonly Process m_process;

        public string Url { get; private set; }

        public StandInServer(params string[] overrides)
        {
            // Binding to port 0 lets the system choose a free port; the listener is stopped again
            // so the child process can bind that same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;

            string server = Path.Combine(RepoRoot(), "stubs", "ZalneniaServer");
            ProcessStartInfo start = new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(server, "bin", "Debug", "net10.0", "ZalneniaServer.dll") + "\" --urls " + Url
                + " --seed \"" + Path.Combine(server, "seed.json") + "\" " + string.Join(" ", overrides));
            // Shell execution must be off for the output streams to be redirected.
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            m_process = Process.Start(start);
            // Both streams are read asynchronously and discarded so the child never stalls on a
            // full pipe.
            m_process.OutputDataReceived += (s, e) => { };
            m_process.ErrorDataReceived += (s, e) => { };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();

            // Polls every 200 ms and retries only on WebException; the 152nd failure (i = 151) is
            // rethrown after about 30 seconds of waiting.
            for (int i = 0; ; i++)
            {
                try
                {
                    Get("/stub/dump");
                    break;
                }
                catch (WebException)
                {
                    if (i > 150) throw;
                    Thread.Sleep(200);
                }
            }

            // Set only after the server has answered.
            TestState.SetStatic(typeof(API), "OVERRIDE_URL", Url);
            Environment.SetEnvironmentVariable("PUSHER_URL", "ws://127.0.0.1:" + port);
        }

        public JToken Get(string path)
        {
            using (WebClient client = new WebClient())
            {
                // A non-success status throws WebException, which the startup loop relies on.
                return JToken.Parse(client.DownloadString(Url + path));
            }
        }

        public JToken Post(string path, object body)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JToken.Parse(client.UploadString(Url + path, JsonConvert.SerializeObject(body)));
            }
        }

        /// <summary>Posts a form to a /v1 route as the seeded account.</summary>
        public JToken PostForm(string path, string form)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // These are the seeded account's credentials, the same pair TestState.StoreAccount
                // saves.
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("demo@example.com:demo-password"));
                return JToken.Parse(client.UploadString(Url + path, form));
            }
        }

        public JToken Dump()
        {
            return Get("/stub/dump");
        }

        /// <summary>Waits up to the given seconds for the condition, which may throw meanwhile.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            // Exceptions thrown by the condition count as false, and it is polled every 200 ms;
            // with zero or negative seconds it returns false without calling it.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
                Thread.Sleep(200);
            }
            return false;
        }

        public static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // Trimming the trailing separator makes GetDirectoryName step to the parent, so
                // "/r/bin/" becomes "/r"; past the root it yields null and Path.Combine throws.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        public void Dispose()
        {
            try
            {
                // Errors from an already exited process are swallowed; exit is awaited for up to 5
                // seconds.
                m_process.Kill();
                m_process.WaitForExit(5000);
            }
            catch (Exception)
            {
            }
        }
    }
}
