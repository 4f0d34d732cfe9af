/*
 * Shared pieces for the installer commands: progress event data, a streaming file download with
 * percentage reporting, the static parameters that commands read and write in turn, and an
 * append-only log file. InstallParams carries the state one command leaves for the next, including
 * the URL, folder, app id and loaded manifest.
 */
using Briravo.Installer.Link;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Briravo.Installer
{
    class ProgressArgs : EventArgs
    {
        public ProgressArgs(int progress, string msg)
        {
            this.Message = msg;
            this.Progress = progress;
        }

        public string Message { get; set; }
        public int Progress { get; set; }
    }
    static class DownloadUtils
    {
		/// <summary>
		/// Streams updatefile/&lt;name&gt; under InstallUrl into filePath in 16 KB chunks,
		/// overwriting that file. Progress is reported only when the response gave a positive
		/// length.
		/// </summary>
		public static void DownloadFile(CommandBase cmd, WebClient wc, string downloadFile, string filePath)
		{
			cmd.ReportProgress(0, "Descargando " + filePath);
			byte[] buffer = new byte[1024 * 16];
			var uri = new Uri(InstallParams.InstallUrl, "updatefile/" + downloadFile);
			using (Stream responseFile = wc.OpenRead(uri))
			{
				// ResponseHeaders is filled once OpenRead has returned.
				int total = GetResponseLength(wc);

				using (var fs = new FileStream(filePath, FileMode.Create))
				{
					int bytesRead;
					int bytes = 0;
					while ((bytesRead = responseFile.Read(buffer, 0, buffer.Length)) > 0)
					{
						fs.Write(buffer, 0, bytesRead);
						if (total > 0)
						{
							bytes += bytesRead;
							// The product is computed as long because 30,000,000 bytes times 100
							// would overflow int.
							cmd.ReportProgress((int)((long)bytes * 100 / total), "");
						}
					}
				}
			}
		}

        /// <summary>
        /// Returns -1 when Content-Length is absent or does not parse as int, as with lengths over
        /// 2 GB.
        /// </summary>
        private static int GetResponseLength(WebClient wc)
        {
            try
            {
                return int.Parse(wc.ResponseHeaders[HttpResponseHeader.ContentLength]);
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
    static class InstallParams
    {
        public const string VERSION_FILE = "version.txt";
        public const string INSTALLER_FILE_NAME = "Briravo.Installer.exe";
        public const string SHELL_FILE_NAME = "Briravo.Shell.exe";

        public static Uri InstallUrl { get; set; }
        public static string InstallDir { get; set; }
        public static string AppVersion { get; set; }
        public static string AppId { get; set; }
        public static string AppName { get; set; }
        /// <summary>
        /// This is true only when ObtenerVersionInstalada found a version file beside the running
        /// executable.
        /// </summary>
        public static bool LanzarShell { get; set; }
        public static XmlDocument Manifest { get; set; }
    }

    static class Log
    {
        public static void Error(Exception ex)
        {
            Message(ex.ToString());
        }

        /// <summary>
        /// Appends a line stamped with time, process id and thread id to install_log.txt beside the
        /// executable. FileShare.ReadWrite lets several processes append at once, and failures
        /// inside the try are swallowed.
        /// </summary>
        public static void Message(string txt)
        {
            FileStream fstream = null;
            try
            {
                fstream = new FileStream(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install_log.txt")
                    , FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using (StreamWriter file = new StreamWriter(fstream))
                {
                    file.WriteLine(
                        DateTime.Now.ToString() + " ["
                        + Process.GetCurrentProcess().Id + "/"
                        + Thread.CurrentThread.ManagedThreadId + "] "
                        + txt);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fstream != null)
                    fstream.Close();
            }
        }
    }
}
