/*
 * Wraps FtpWebRequest for one host and credential pair to list a directory in detail, read a
 * file's timestamp and delete a file. Every public call first checks ServerConfig.FtpEnabled and
 * builds its request through Make. If the flag is off, or any exception occurs, the call returns
 * an empty result, and on an exception it also writes the error message to the console.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace RemoteLibrary
{
    /// <summary>
    /// Directory/file helper used to discover live introducer and peer addresses over FTP.
    /// </summary>
    public class FTP
    {
        private readonly string _host;
        private readonly string _user;
        private readonly string _pass;

        public FTP(string hostIP, string userName, string password)
        {
            _host = hostIP;
            _user = userName;
            _pass = password;
        }

        /// <summary>
        /// Joins host and remote path with a single slash, so a trailing slash on the host or a
        /// leading one on the path gives a doubled slash. Binary, passive, keep-alive mode is set
        /// on every request.
        /// </summary>
        private FtpWebRequest Make(string remote, string method)
        {
            var r = (FtpWebRequest)WebRequest.Create(_host + "/" + remote);
            r.Credentials = new NetworkCredential(_user, _pass);
            r.Method = method;
            r.UseBinary = true;
            r.UsePassive = true;
            r.KeepAlive = true;
            return r;
        }

        /// <summary>
        /// Lists a directory in detail, one LIST output line per element.
        /// </summary>
        public string[] directoryListDetailed(string directory)
        {
            // FtpEnabled is read as it currently stands, with no EnsureLoaded call here, and its
            // default is false.
            if (!ServerConfig.FtpEnabled)
                return new[] { "" }; // FTP peer discovery disabled.

            try
            {
                var reqFTP = Make(directory, WebRequestMethods.Ftp.ListDirectoryDetails);

                using (var response = (FtpWebResponse)reqFTP.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // Each line gets a trailing bar, so the lines "a" and "b" become "a|b|" and
                    // split into three elements, the last one empty. An empty listing leaves names
                    // null and yields a single empty element.
                    string names = null;
                    while (reader.Peek() != -1)
                        names += reader.ReadLine() + "|";
                    return (names ?? "").Split('|');
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return new[] { "" };
            }
        }

        public string getFileCreatedDateTime(string fileName)
        {
            if (!ServerConfig.FtpEnabled)
                return ""; // peer discovery disabled

            try
            {
                var reqFTP = Make(fileName, WebRequestMethods.Ftp.GetDateTimestamp);

                using (var response = (FtpWebResponse)reqFTP.GetResponse())
                {
                    // The MDTM timestamp is formatted with the current culture's default DateTime
                    // format.
                    DateTime fileTime = response.LastModified;
                    return fileTime.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "";
            }
        }

        public void delete(string deleteFile)
        {
            if (!ServerConfig.FtpEnabled)
                return; // peer discovery disabled

            try
            {
                var reqFTP = Make(deleteFile, WebRequestMethods.Ftp.DeleteFile);

                using (reqFTP.GetResponse()) {} // completes the DELE command
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
