using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Simulator.Tests
{
    // The tests share the registry and the emulator's stand-in in BS, so they live in one class,
    // which xunit runs one test at a time.
    public class APITests : IDisposable
    {
        private readonly RegistryInfo regInfo = new RegistryInfo();
        private readonly API api;
        private Process player;

        public APITests()
        {
            api = new API(regInfo, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BS"), Path.GetTempPath());
        }

        public void Dispose()
        {
            // player is null when nothing was launched, or has already exited if the test killed
            // it. Waiting for the exit keeps the next test from meeting the old process.
            if (player != null && !player.HasExited)
            {
                player.Kill();
                player.WaitForExit();
            }
        }

        [Fact]
        public void RunCmdBlocksOnlyWhenAsked()
        {
            // A shell that exits with 3 gives a known exit code, which shows the blocking mode
            // returned only after the process ended.
            Process exited = api.RunCmd("/bin/sh", "-c \"exit 3\"", Block.PROCESS_BLOCK);
            Assert.True(exited.HasExited);
            Assert.Equal(3, exited.ExitCode);

            // This is stored in player so that Dispose kills the 30-second sleep.
            player = api.RunCmd("/bin/sleep", "30", Block.PROCESS_NOT_BLOCK);
            Assert.False(player.HasExited);

            // A missing executable must surface as a Win32Exception, and the timer closes any box
            // shown on the way so the call cannot hang.
            Assert.Throws<Win32Exception>(() => CloseMessageBoxes(() => api.RunCmd("/no/such/tool", Block.PROCESS_NOT_BLOCK) != null));
        }

        [Fact]
        public void HitUrlReachesTheUrlAndIgnoresErrors()
        {
            // The reply is not JSON, so only the request itself is checked: path /ping and an
            // empty body, with the space separating the two.
            Assert.Equal("/ping ", AnswerOnce("not json", url => api.HitUrl(url + "ping")));
            // Nothing listens on this free port, so the request fails, and the test passes as long
            // as HitUrl returns without throwing.
            api.HitUrl("http://localhost:" + FreePort() + "/");
        }

        /// <summary>
        /// The cases are a named field that is false, success false, no field required, and a bare
        /// object instead of an array, which must also give false.
        /// </summary>
        [Theory]
        [InlineData("[{\"success\":true,\"ready\":false}]", "ready", false)]
        [InlineData("[{\"success\":false,\"ready\":true}]", "ready", false)]
        [InlineData("[{\"success\":true}]", "", true)]
        [InlineData("{\"success\":true}", "", false)]
        public void HttpUploadReadsTheFirstElement(string reply, string jsonNameReq, bool expected)
        {
            // Starting from the opposite value proves that httpUpload really assigned the result.
            bool result = !expected;
            // The server sees path /perf and body a=1, so the pairs travel as the request body.
            Assert.Equal("/perf a=1", AnswerOnce(reply, url => result = api.httpUpload(url + "perf", "a=1", jsonNameReq)));
            Assert.Equal(expected, result);
        }

        [Fact]
        public void CheckSysEnvFollowsTheChecker()
        {
            Assert.True(api.CheckSysEnv());

            // With 16 the checker writes Compatible 16, which CheckSysEnv must reject.
            Environment.SetEnvironmentVariable("STUB_COMPATIBLE", "16");
            try
            {
                Assert.False(CloseMessageBoxes(api.CheckSysEnv));
            }
            finally
            {
                // This is cleared in finally so later tests see a compatible system again.
                Environment.SetEnvironmentVariable("STUB_COMPATIBLE", null);
            }
        }

        [Fact]
        public void InstallAppPlayerWritesTheVersion()
        {
            Assert.Equal(0, api.InstallAppPlayer(Mode.SILENT).ExitCode);
            Assert.Equal("0.10.39.5761", regInfo.Version);
        }

        [Fact]
        public void LaunchAppPlayerStartsTheService()
        {
            Launch(api.LaunchAppPlayer);
        }

        [Fact]
        public void LaunchAppPlayerBackgroundStartsTheService()
        {
            Launch(api.LaunchAppPlayerBackground);
        }

        [Fact]
        public void VolumeIsClampedAndReadBack()
        {
            Launch(api.LaunchAppPlayer);
            api.SetVolume(70000);
            Assert.Equal(65535, api.GetVolume());
            Assert.True(api.DoSetVolume(-5));
            Assert.Equal(0, api.GetVolume());

            // With the service gone GetVolume reports -1, and SetVolume must still return within
            // 30 seconds, which bounds its retries.
            player.Kill();
            player.WaitForExit();
            Assert.Equal(-1, api.GetVolume());
            Assert.True(Task.Run(() => api.SetVolume(1)).Wait(30000));
        }

        [Fact]
        public void FeSizeIsSetAndReadBack()
        {
            Launch(api.LaunchAppPlayer);
            FrontendSize size = new FrontendSize();
            size.width = 800;
            size.height = 600;
            api.FeSize = size;

            FrontendSize shown = api.FeSize;
            Assert.Equal(800, shown.width);
            Assert.Equal(600, shown.height);

            player.Kill();
            player.WaitForExit();
            // Once nothing listens, both the setter's retries and the getter must give up within
            // 30 seconds.
            Assert.True(Task.Run(() => api.FeSize = size).Wait(30000));
            Assert.True(Task.Run(() => api.FeSize).Wait(30000));
        }

        [Fact]
        public void UninstallAppPlayerRemovesTheVersion()
        {
            api.InstallAppPlayer(Mode.SILENT);
            Assert.Equal(0, api.UninstallAppPlayer(Mode.SILENT).ExitCode);
            Assert.Equal(string.Empty, regInfo.Version);

            // Once the Version value is gone, each of these calls returns null.
            Assert.Null(api.UninstallAppPlayer(Mode.SILENT));
            Assert.Null(api.LaunchAppPlayer());
            Assert.Null(api.LaunchAppPlayerBackground());
        }

        // Installs, launches and waits until the front-end service answers on its port.
        private void Launch(Func<Process> launch)
        {
            api.InstallAppPlayer(Mode.SILENT);
            player = launch();
            Assert.False(player.HasExited);
            // The service may need time to bind its port, so GetVolume is polled for up to 20
            // seconds while it returns -1.
            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (api.GetVolume() == -1 && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            Assert.NotEqual(-1, api.GetVolume());
        }

        // Runs the call with a timer on this thread that closes the message boxes it shows.
        private static bool CloseMessageBoxes(Func<bool> call)
        {
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 200;
                timer.Tick += (sender, e) =>
                {
                    // The copy is needed because closing a form removes it from OpenForms, and
                    // changing that collection while enumerating it would throw.
                    foreach (Form form in new ArrayList(Application.OpenForms))
                    {
                        form.Close();
                    }
                };
                timer.Start();
                // A Forms timer ticks only while this thread pumps messages, as a modal message
                // box does, so it can close boxes shown inside call.
                return call();
            }
        }

        // Answers one request on a free port with the reply, and gives back its path and body.
        private static string AnswerOnce(string reply, Action<string> call)
        {
            HttpListener listener = new HttpListener();
            string url = "http://localhost:" + FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // GetContext blocks, so the server runs on a task before call sends its request.
            Task<string> served = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string request = context.Request.Url.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                return request;
            });
            call(url);
            // If no request arrives within 10 seconds the result is null, which fails the callers'
            // Assert.Equal.
            bool answered = served.Wait(10000);
            listener.Close();
            return answered ? served.Result : null;
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which is released at once for
            // the HTTP listener to take.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
