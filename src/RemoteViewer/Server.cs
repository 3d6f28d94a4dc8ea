using System;
using System.Threading;
using RemoteLibrary;
using RemoteViewer.Licensing;

namespace RemoteViewer;

/// <summary>
/// The server's start: trial check, settings, connection file, UDP relay, then the optional
/// publish of its address to the introducer's FTP folder.
/// </summary>
public static class Server
{
    public static void Main()
    {
        TrialGuard.Enforce("RemoteViewer Server");

        ServerConfig.EnsureLoaded();
        if (!ServerConfig.StandaloneMain) return;

        // The first run saves these values; later runs read back the saved ones.
        string fileName = "Introducer.txt";
        string port = ServerInfo.GetProperties(3);
        string ftpPath = "ftp://" + ServerInfo.GetProperties(2);
        string userID = ServerInfo.GetProperties(0);
        string password = ServerInfo.GetProperties(1);
        FileRW.ConfigFile("Server.cfg", ref fileName, ref port, ref ftpPath, ref userID, ref password);

        UdpRelay.Start(int.Parse(port));
        Console.WriteLine(UdpRelay.SelfTest());

        Introducer.UploadInformation(ftpPath, "", fileName, ServerConfig.PublicIp + ":" + UdpRelay.Port, userID, password);

        // The relay runs on its own tasks until the process is stopped.
        Thread.Sleep(Timeout.Infinite);
    }
}
