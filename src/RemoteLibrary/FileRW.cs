/*
 * Loads or creates the Config file that holds five semicolon-separated connection values and
 * passes them back through the ref parameters. Every call rewrites the file through
 * REGISTRY.EncryptDecrypt, so a plain-text file is left encrypted afterwards.
 */
using System;
using System.IO;
using System.Text;

namespace RemoteLibrary
{
    /// <summary>
    /// Reads/writes the encrypted connection settings file in the Config directory.
    /// </summary>
    public static class FileRW
    {
        public static void ConfigFile(string sFileName, ref string fileName,
            ref string IntroducerPort, ref string ftpPath, ref string userID, ref string password)
        {
            var directory = Path.Combine(Directory.GetCurrentDirectory(), "Config");
            var file = Path.Combine(directory, sFileName);

            // A missing directory is the first-run case, where the caller's values are saved and
            // returned unchanged.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                var tmp = fileName + ";" + IntroducerPort + ";" + ftpPath + ";" + userID + ";" + password + ";";
                File.WriteAllText(file, REGISTRY.EncryptDecrypt(tmp), Encoding.UTF8);
                return;
            }

            if (File.Exists(file))
            {
                var data = File.ReadAllText(file, Encoding.UTF8);
                // Files are stored encrypted; plain-text ones (six fields) are read as-is.
                if (data.Split(new[] { ";" }, StringSplitOptions.None).Length != 6)
                    data = REGISTRY.EncryptDecrypt(data);

                var parts = data.Split(new[] { ";" }, StringSplitOptions.None);
                // Five values plus the trailing semicolon give six parts, as in "a;1;p;u;w;". A
                // file with fewer than five parts keeps the caller's values, and those are what
                // get written back below.
                if (parts.Length >= 5)
                {
                    fileName = parts[0];
                    IntroducerPort = parts[1];
                    ftpPath = parts[2];
                    userID = parts[3];
                    password = parts[4];
                }
            }

            var content = fileName + ";" + IntroducerPort + ";" + ftpPath + ";" + userID + ";" + password + ";";
            File.WriteAllText(file, REGISTRY.EncryptDecrypt(content), Encoding.UTF8);
        }
    }
}
