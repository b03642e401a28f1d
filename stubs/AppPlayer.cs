// A stand-in for the emulator (the App Player), which these machines lack: one program that plays
// each deploy tool by the file name it is started under, and the front-end web service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace Simulator.Stubs
{
    static class AppPlayer
    {
        static int volume = 32768;
        static int width = 1280;
        static int height = 720;

        static int Main()
        {
            // Mono keeps the backslash that API.cs puts before the tool's name.
            string path = Assembly.GetEntryAssembly().Location.Replace('\\', '/');
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey key = baseKey.CreateSubKey("SOFTWARE\\BS"))
            {
                switch (Path.GetFileNameWithoutExtension(path))
                {
                    case "HD-PreInstallChecker_native":
                        string flags = Environment.GetEnvironmentVariable("STUB_COMPATIBLE");
                        key.SetValue("Compatible", String.IsNullOrEmpty(flags) ? 0 : int.Parse(flags), RegistryValueKind.DWord);
                        return 0;
                    case "HD-DeployTool_KK_china_api_nt2_dt":
                        try
                        {
                            key.SetValue("Version", "0.10.39.5761");
                            key.SetValue("InstallDir", Path.GetDirectoryName(path) + "\\ProgramFiles\\");
                            key.SetValue("FrontendServerPort", FreePort(), RegistryValueKind.DWord);
                            return 0;
                        }
                        catch
                        {
                            return 1;
                        }
                    case "HD-DeployTool_Uninstaller":
                        foreach (string name in new[] { "Version", "InstallDir", "FrontendServerPort" })
                        {
                            key.DeleteValue(name, false);
                        }
                        return 0;
                    default:
                        Serve((int)key.GetValue("FrontendServerPort"));
                        return 0;
                }
            }
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The front-end web service, which runs until the process is killed.
        static void Serve(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer;
                try
                {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    var form = body.Split('&').Select(p => p.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
                    switch (context.Request.Url.AbsolutePath)
                    {
                        case "/getvolume":
                            answer = "\"success\":true,\"volume\":" + volume;
                            break;
                        case "/setvolume":
                            volume = int.Parse(form["vol"]);
                            answer = "\"success\":true";
                            break;
                        case "/getfrontendsize":
                            answer = "\"success\":true,\"width\":" + width + ",\"height\":" + height;
                            break;
                        case "/setfrontendsize":
                            width = int.Parse(form["width"]);
                            height = int.Parse(form["height"]);
                            answer = "\"success\":true";
                            break;
                        default:
                            answer = "\"success\":false";
                            break;
                    }
                }
                catch
                {
                    answer = "\"success\":false";
                }
                byte[] reply = Encoding.UTF8.GetBytes("[{" + answer + "}]");
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }
    }
}
