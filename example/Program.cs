using System;
using System.Diagnostics;
using System.IO;
using Simulator;

// A host application: installs the App Player, sets its volume and window size from the three
// arguments (volume, width, height), prints what the service then reports, and uninstalls it.
class Program
{
    static int Main(string[] args)
    {
        RegistryInfo regInfo = new RegistryInfo();
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        API api = new API(regInfo, Path.Combine(baseDir, "BS"), Path.Combine(baseDir, "api.log"));

        if (api.InstallAppPlayer(Mode.SILENT) == null)
        {
            Console.WriteLine("The App Player could not be installed.");
            return 1;
        }
        Process player = api.LaunchAppPlayer();

        api.SetVolume(int.Parse(args[0]));
        FrontendSize size = new FrontendSize();
        size.width = int.Parse(args[1]);
        size.height = int.Parse(args[2]);
        api.FeSize = size;

        Console.WriteLine("Volume: " + api.GetVolume());
        FrontendSize shown = api.FeSize;
        Console.WriteLine("Size: " + shown.width + "x" + shown.height);

        player.Kill();
        api.UninstallAppPlayer(Mode.SILENT);
        return 0;
    }
}
