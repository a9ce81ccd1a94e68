using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Security.Tests.Support
{
    /// <summary>
    /// Starts the stand-in API server (stubs/ApiServer) under mono on a free 127.0.0.1 port and
    /// points ApiEndpoint at it (HKLM\SOFTWARE\ValnoRio\Deployment, in the registry that
    /// MONO_REGISTRY_PATH names; RealtimeEventsHost too, for 002's event stream). Use as IClassFixture&lt;ApiServerFixture&gt; or
    /// `using (var api = new ApiServerFixture())`. Every fixture in the test process shares one
    /// server; it stops when the last one is disposed (or when the test process ends).
    /// Post/Put/Get/Delete call the stand-in (e.g. api.Post("/stub/requests/" + id + "/approve")).
    /// </summary>
    public sealed class ApiServerFixture : IDisposable
    {
        static readonly object sync = new object();
        static Process server;
        static string baseUrl;
        static int users;
        bool disposed;

        public string BaseUrl => baseUrl;

        public ApiServerFixture()
        {
            lock (sync)
            {
                if (users == 0)
                    Start();
                users++;
                // Written on every fixture, in case a test changed it meanwhile.
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
                {
                    key.SetValue("Deployment", baseUrl);
                    key.SetValue("RealtimeEventsHost", baseUrl);
                }
            }
        }

        static void Start()
        {
            // Copied beside the tests by the project reference; else the stand-in's own build output.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApiServer.exe");
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); !File.Exists(exe) && dir != null; dir = dir.Parent)
                foreach (var configuration in new[] { "Debug", "Release" })
                    if (!File.Exists(exe))
                        exe = Path.Combine(dir.FullName, "stubs", "ApiServer", "bin", configuration, "net48", "ApiServer.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" 0 --parent " + Process.GetCurrentProcess().Id)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            var listening = new TaskCompletionSource<string>();
            var process = new Process { StartInfo = info };
            // Output is read to the end so the server never blocks on a full pipe.
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("Listening on "))
                    listening.TrySetResult(e.Data.Substring("Listening on ".Length).Trim());
            };
            process.ErrorDataReceived += (s, e) => { };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!listening.Task.Wait(TimeSpan.FromSeconds(30)))
            {
                try { process.Kill(); } catch (Exception) { }
                throw new InvalidOperationException("The stand-in API server did not start: " + exe);
            }
            server = process;
            baseUrl = listening.Task.Result;
            // Waits until it answers.
            for (int i = 0; ; i++)
            {
                try { Call("GET", "/stub/calls", null); break; }
                catch (WebException) when (i < 50) { Thread.Sleep(100); }
            }
        }

        public JToken Get(string path) => Call("GET", path, null);

        public JToken Post(string path, object body = null) => Call("POST", path, body);

        public JToken Put(string path, object body) => Call("PUT", path, body);

        public JToken Delete(string path) => Call("DELETE", path, null);

        /// <summary>
        /// body may be a JSON string or any object (serialized). A 4xx/5xx answer throws WebException.
        /// </summary>
        static JToken Call(string method, string path, object body)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var url = baseUrl + path;
                var json = method == "GET"
                    ? client.DownloadString(url)
                    : client.UploadString(url, method, body as string ?? (body == null ? "" : JsonConvert.SerializeObject(body)));
                return JToken.Parse(json);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                if (--users > 0) return;
                try { server.Kill(); server.WaitForExit(5000); } catch (Exception) { }
                server = null;
            }
        }
    }
}
