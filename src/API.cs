/*
 * Runs external tool executables under a base folder and talks to a local HTTP server, both driven
 * by a RegistryInfo snapshot held in regInfo. Install, uninstall and the environment check start
 * their tools and wait for them to exit, so exit codes and registry-derived values can be read
 * afterwards. The launch methods return a still-running process. Volume and size calls post or get
 * over one shared WebClient, on the port from regInfo.FrontendServerPort, and retry while the
 * server is not yet answering. An empty regInfo.Version is treated throughout as "not installed",
 * and those methods then return null or do nothing.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using Microsoft.Win32; //Registry views
using System.Windows.Forms;
using Newtonsoft.Json;  
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Management;            //need to add the dynamic link library

namespace Simulator
{
    public partial class API
    {
        /// <summary>
        /// Root folder for every tool path; paths are built by appending "\\name.exe", so it is
        /// expected without a trailing separator.
        /// </summary>
        private string deployToolBasePath;
        private string apiLogPath;
        private string urlPrefix;
        /// <summary>
        /// Shared by HitUrl, httpUpload, DoSetVolume and GetVolume; a WebClient does not support
        /// overlapping operations, so these calls should not run concurrently on one API instance.
        /// </summary>
        WebClient client;
        public bool volumeSwitch;
        public bool keyboardSwitch;

        public API(RegistryInfo registerInfo, string deployToolPath, string logPath)
        {
            regInfo = registerInfo; //Get the registerInfo
            urlPrefix = "http://localhost:";
            deployToolBasePath = deployToolPath;
            apiLogPath = logPath;

            //New the WebClient, built-in client for downloading data.
            client = new WebClient();
            // Strings sent by UploadString and read by DownloadString are encoded and decoded as
            // UTF-8.
            client.Encoding = System.Text.Encoding.UTF8;
        }

        //Run command method
        public Process RunCmd(String cmdFullName, String cmdParam, Block b)
        {
            Process p = new Process();
            p.StartInfo.FileName = cmdFullName;
            // With shell execution off, the file is started directly as a process rather than
            // opened through the shell.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.Verb = "runas";
            // An empty parameter string leaves Arguments unset, so the tool starts with no
            // arguments.
            if (cmdParam != string.Empty)
            {
                p.StartInfo.Arguments = cmdParam;
            }

            // A failed start is reported in a message box, and its error is then handed to the caller.
            try
            {
                p.Start();
            }
            catch
            {
                MessageBox.Show("RunCmd :can't find the BS command.exe file!!!");
                throw;
            }

            // Only a blocking call waits, which is what makes ExitCode readable by callers; with
            // PROCESS_NOT_BLOCK the process is returned while still running, and disposing it is
            // left to the caller.
            if (b == Block.PROCESS_BLOCK)
            {
                p.WaitForExit();
            }
            return p;
        }

        public Process RunCmd(String cmdFullName)
        {
            return RunCmd(cmdFullName, String.Empty, Block.PROCESS_BLOCK);
        }

        public Process RunCmd(String cmdFullName, String cmdParam)
        {
            return RunCmd(cmdFullName, cmdParam, Block.PROCESS_BLOCK);
        }

        public Process RunCmd(String cmdFullName,Block b)
        {
            return RunCmd(cmdFullName, String.Empty, b);
        }

        /// <summary>
        /// Fire-and-forget GET: the response body is discarded and every error is swallowed.
        /// </summary>
        public void HitUrl(String url)
        {
            try
            {
                client.DownloadString(url);
            }
            catch
            {}
        }

        //////////////////////////////////////////////////////////////////////////////////
        //                          HIT UP performance API Starts here                  //
        //////////////////////////////////////////////////////////////////////////////////
        public bool httpUpload(String url, String jsonPairs)
        {
            return httpUpload(url, jsonPairs, string.Empty);
        }

        /// <summary>
        /// Posts jsonPairs and expects a JSON array back, reading only its first element. For a
        /// response [{"success":true,"ready":false}], jsonNameReq "ready" returns false and an
        /// empty jsonNameReq returns true. A missing field, a non-array body or a network error all
        /// return false, so callers cannot tell failure from a false answer.
        /// </summary>
        public bool httpUpload(String url, string jsonPairs, string jsonNameReq)
        {
            try
            {
                String responseString = client.UploadString(url, jsonPairs);
                try
                {
                    dynamic results = JsonConvert.DeserializeObject(responseString);
                    dynamic result = results[0];

                    if (jsonNameReq != string.Empty)
                    {
                        if ((bool)result["success"])
                        {
                            return (bool)result[jsonNameReq];
                        }
                    }
                    return (bool)result["success"];
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        //////////////////////////////////////////////////////////////////////////////////
        //                          HIT UP performance API Ends here                   //
        //////////////////////////////////////////////////////////////////////////////////

        public bool CheckSysEnv()
        {
            String detectorPath = deployToolBasePath + "\\HD-PreInstallChecker_native.exe";

            // Runs the checker with "-s" and waits for it; only its side effect matters, so the
            // process is disposed at once and the outcome is read next from regInfo.Compatible.
            RunCmd(detectorPath, "-s").Dispose();

            int result = regInfo.Compatible;

            if (result == 0)
            {
                return true;
            }

            string message ="";

            // Checked before the bit tests because -1 has every bit set and would otherwise add
            // every message below.
            if (result == -1)
            {
                 message += "在注册表中找不到 Compatible 项！\n";
                 MessageBox.Show(message, "错误", MessageBoxButtons.OK);
                 return false;
            }
            // Flags combine, so each set bit appends its own line; e.g. 24 (8|16) shows both the
            // disk and the memory lines in one box.
            if ((result & 1) != 0)
            {
                message += "该模拟器SDK不支持 Window XP 64\u00ADbit 系统！\n";
            }
            if ((result & 2) != 0)
            {
                message += "Window XP 系统需要安装 SP3 补丁包，并重新安装模拟器！\n";
            }
            if ((result & 4) != 0)
            {
                message += "Vista 系统需要安装 SP2 补丁包，并重新安装模拟器！\n";
            }
            if ((result & 8) != 0)
            {
                message += "请先准备 2G 可用硬盘，并重新安装模拟器！\n";
            }
            if ((result & 16) != 0)
            {
                message += "请先准备 2G 可用内存，并重新安装模拟器！\n";
            }
            /************************************************************************/
            /* The video driver should be updated                                   */
            /************************************************************************/
            if ((result & 32) != 0)
            {
                message += "请先更新显卡驱动，然后重新安装模拟器！\n";
            }
            if ((result & 64) != 0)
            {
                message += "系统注册表不能写入！\n";

            }
            if ((result & 128) != 0)
            {
                message += "清先为 .Net Framework version 2.0 安装SP2补丁包，并重新安装模拟器！\n";
            }
            // int.MinValue is the sign bit, so any negative value other than -1 reaches this line.
            if ((result & int.MinValue) != 0)
            {
                message += "安装遇到其他异常！\n";
            }

            MessageBox.Show(message, "错误", MessageBoxButtons.OK);

            return false;
        }

        /**
        *
        *  API Used for local machine apps.
        *
        **/
        public System.Diagnostics.Process InstallAppPlayer()
        {
            return InstallAppPlayer(Mode.SILENT);
        }

        /// <summary>
        /// Returns null without running anything if the environment check fails; otherwise it waits
        /// for the deploy tool so ExitCode is valid.
        /// </summary>
        public System.Diagnostics.Process InstallAppPlayer(Mode isSilent)
        {
            //Check the environment first
            if (CheckSysEnv() == false)
            {
                return null;
            }

            String deployTool = deployToolBasePath + "\\HD-DeployTool_KK_china_api_nt2_dt.exe";

            Process p;
            String cmdParam = "";

            // Choose new version parameter to match EXE option parameter
            if (regInfo.Version != string.Empty)
            {
                // The "-r " option is added only on an exact match of this version string, and its
                // trailing space separates it from "-s". A match with SILENT gives "-r -s"; no
                // match with NORMAL gives "", which RunCmd passes as no arguments.
                if (regInfo.Version.Equals("0.10.39.5761"))
                {
                    /* Choose the new version */
                    cmdParam = "-r ";
                }
            }

            if (isSilent == Mode.SILENT)
            {
                cmdParam += "-s";
            }

            p = RunCmd(deployTool, cmdParam);

            // A non-zero exit is only reported; the process is still returned to the caller.
            if (p.ExitCode != 0)
            {
                MessageBox.Show("Install return failed!!!, ExitCode:  " + p.ExitCode,
                    "Install", MessageBoxButtons.OK);
            }

            return p;
        }

        public System.Diagnostics.Process UninstallAppPlayer()
        {
            return UninstallAppPlayer(Mode.NORMAL);
        }

        public System.Diagnostics.Process UninstallAppPlayer(Mode isSilent)
        {
            if (regInfo.Version == String.Empty)
            {
                Console.WriteLine("AppPlayer had been Uninstalled Already!!!");
                return null;
            }

            Process p;
            string InstallDir = regInfo.InstallDir;
            // ApplicationBase normally ends with a separator, so the suffix is appended directly.
            // Both this directory mismatch and the version mismatch below are only logged, and
            // uninstalling continues.
            string AppInstallDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            AppInstallDir += "BS\\ProgramFiles\\";


            if (!AppInstallDir.Equals(InstallDir))
            {
                Console.WriteLine("App Directory: " + AppInstallDir);
                Console.WriteLine("BS_InstallDir: " + InstallDir);
                Console.WriteLine("Error: The Installed BS_SDK is NOT installed by current APP!!!");
            }

            if (!regInfo.Version.Equals("0.10.39.5761"))
            {
                 Console.WriteLine("Error: The Installed AppPlayer Version does NOT match the UnInstaller version!!!");
            }

            String uninstallTool = deployToolBasePath + "\\ProgramFiles\\HD-DeployTool_Uninstaller.exe";
            if (isSilent == Mode.SILENT)
            {
                p = RunCmd(uninstallTool, "-s");
            }
            else
            {
                p = RunCmd(uninstallTool);
            }

            // RunCmd blocked until the uninstaller exited, so ExitCode is available here.
            if (p.ExitCode == 0)
            {
                Console.WriteLine("AppPlayer 卸载成功!");
            }
            return p;
        }

        public System.Diagnostics.Process LaunchAppPlayer()
        {
            return LaunchAppPlayer(Mode.SILENT);
        }

        /// <summary>
        /// Does not wait, so the caller gets the launcher process while it is still running.
        /// </summary>
        public System.Diagnostics.Process LaunchAppPlayer(Mode isSilent)
        {
            if (regInfo.Version == string.Empty)
            {
                return null;
            }

            String serverStartPath = deployToolBasePath + "\\ProgramFiles\\HD-StartLauncher.exe";

            Process p;
            if (isSilent == Mode.SILENT)
            {
                p = RunCmd(serverStartPath, "-s", Block.PROCESS_NOT_BLOCK);
            }
            else
            {
                p = RunCmd(serverStartPath, Block.PROCESS_NOT_BLOCK);
            }

            return p;
        }

        public System.Diagnostics.Process LaunchAppPlayerBackground()
        {
            return LaunchAppPlayerBackground(Mode.SILENT);
        }

        /// <summary>
        /// Same flow as LaunchAppPlayer but starts a different executable and passes "-h" instead
        /// of "-s" when silent.
        /// </summary>
        public System.Diagnostics.Process LaunchAppPlayerBackground(Mode isSilent)
        {
            if (regInfo.Version == string.Empty)
            {
                return null;
            }

            String serverStartPath = deployToolBasePath + "\\ProgramFiles\\HD-RunApp.exe";

            Process p;
            if (isSilent == Mode.SILENT)
            {
                p = RunCmd(serverStartPath, "-h", Block.PROCESS_NOT_BLOCK);
            }
            else
            {
                p = RunCmd(serverStartPath, Block.PROCESS_NOT_BLOCK);
            }

            return p;
        }

        /// <summary>
        /// Stops at the first success; after 20 failed attempts, each followed by a 500 ms sleep,
        /// it returns without reporting failure.
        /// </summary>
        public void SetVolume(int volume)
        {
            // The service may still be starting, so the call is tried for about ten seconds.
            for (int tries = 0; tries < 20 && !DoSetVolume(volume); tries++)
            {
                System.Threading.Thread.Sleep(500);
            }
        }

        public bool DoSetVolume(int volume)
        {
            // Clamps to 0..65535, e.g. 70000 becomes 65535 and -5 becomes 0.
            if (volume > 65535)
            {
                volume = 65535;
            }
            if (volume < 0)
            {
                volume = 0;
            }

            String url = urlPrefix + regInfo.FrontendServerPort.ToString() + "/setvolume";
            String pairs = "vol=" + volume.ToString();

            try
            {
                // UploadString sends the "vol=N" body as a POST; the reply is expected to be a
                // JSON array whose first element carries success.
                String responseString = client.UploadString(url, pairs);

                dynamic results = JsonConvert.DeserializeObject(responseString);

                return (bool)results[0].success;
            }
            catch
            {
                // Any error, including a missing success field, counts as a failed attempt, which
                // makes SetVolume retry.
                return false;
            }
        }

        /// <summary>
        /// Returns the server's volume, or -1 when the call fails or the server reports success as
        /// false.
        /// </summary>
        public int GetVolume()
        {
            String url = urlPrefix + regInfo.FrontendServerPort.ToString() + "/getvolume";

            int volume = 0;
            try
            {
                String responseString = client.DownloadString(url);

                dynamic results = JsonConvert.DeserializeObject(responseString);

                if (results[0].success == true)
                {
                    volume = results[0].volume;
                }
                else
                {
                    volume = -1;
                }
            }
            catch
            {
                volume = -1;
            }

            return volume;
        }

        /// <summary>
        /// Reading calls GetFrontendSize before returning the feSize field; writing forwards to
        /// SetFrontendSize.
        /// </summary>
        public FrontendSize FeSize
        {
            get
            {
                GetFrontendSize();
                return feSize;
            }

            set
            {
                SetFrontendSize(value);
            }
        }
        private FrontendSize feSize;
        /// <summary>
        /// When not installed it returns at once and feSize keeps its previous value; otherwise
        /// DoGetFrontendSize is retried on the same 20 × 500 ms schedule as SetVolume.
        /// </summary>
        public void GetFrontendSize()
        {
            if (regInfo.Version == string.Empty)
            {
                return;
            }

            for (int tries = 0; tries < 20 && !DoGetFrontendSize(); tries++)
            {
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Set once by the constructor; version, install folder, port and compatibility flags are
        /// all read through it.
        /// </summary>
        private RegistryInfo regInfo;

    }
}
