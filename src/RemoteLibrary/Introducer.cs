using System;
using System.IO;
using System.Net;
using System.Text;

namespace RemoteLibrary
{
	public class Introducer
	{
        /// <summary>Reads the Introducer's server-information text file over FTP.</summary>
        /// <param name="sFtpPath">FTP location with path.</param>
        /// <param name="sDir">Directory.</param>
        /// <param name="sFileName">File path</param>
        /// <param name="userID">FTP UserID</param>
        /// <param name="password">FTP Password</param>
        /// <returns>The file content, or an empty string if FTP is disabled/the file is missing.</returns>
        public static string DownloadAddress( string sFtpPath, string sDir, string sFileName, string userID, string password )
		{
            ServerConfig.EnsureLoaded();
            // FTP is disabled by default, so without Ftp.Enabled=true this always returns an empty
            // string.
            if (!ServerConfig.FtpEnabled)
                return string.Empty; // FTP introducer disabled; caller falls back to the "not found" path.

            string sText = string.Empty;

            try
            {
                // With an empty sDir the path is host/file, with no doubled slash.
                var reqFTP = (FtpWebRequest)WebRequest.Create(string.IsNullOrEmpty(sDir) ? sFtpPath + "/" + sFileName : sFtpPath + "/" + sDir + "/" + sFileName);
                reqFTP.Credentials = new NetworkCredential(userID, password);
                reqFTP.Method = WebRequestMethods.Ftp.DownloadFile;

                using (var response = (FtpWebResponse)reqFTP.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    sText = reader.ReadToEnd();
            }
            catch (System.Exception ex)
            {
                // Errors are logged and turned into an empty result, which is the same as a
                // disabled or missing file.
                Console.WriteLine("Error downloading introducer information: " + ex.Message);
            }

            return sText;
		}

        /// <summary>Writes the Introducer's server-information text file over FTP.</summary>
        public static void UploadInformation( string sFtpPath, string sDir, string sFileName, string sContent, string userID, string password )
		{
            ServerConfig.EnsureLoaded();
            if (!ServerConfig.FtpEnabled)
                return; // FTP introducer disabled; skip the (optional) publish step.

            try
            {
                var url = string.IsNullOrEmpty(sDir) ? sFtpPath + "/" + sFileName : sFtpPath + "/" + sDir + "/" + sFileName;
                var reqFTP = (FtpWebRequest)WebRequest.Create(url);
                reqFTP.Credentials = new NetworkCredential(userID, password);
                reqFTP.Method = WebRequestMethods.Ftp.UploadFile;

                var data = Encoding.UTF8.GetBytes(sContent);
                // ContentLength is the UTF-8 byte count, not the character count.
                reqFTP.ContentLength = data.Length;

                using (var stream = reqFTP.GetRequestStream())
                    stream.Write(data, 0, data.Length);

                // The upload completes and its status is read only when GetResponse is called
                // after the request stream has closed.
                using (var response = (FtpWebResponse)reqFTP.GetResponse())
                    Console.WriteLine("Saved server info to {0} ({1}).", url, response.StatusDescription);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Error uploading introducer information: " + ex.Message);
            }
		}
	}
}
