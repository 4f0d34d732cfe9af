/*
 * Commands that run the install and update steps, each reporting progress as it goes and sharing
 * all state through the static InstallParams. ObtenerVersionInstalada reads the install URL, app
 * id and version from a version file next to the running executable. ObtenerManifest needs that
 * URL and id to download the XML manifest. ActualizarAplicacion then needs the manifest and
 * install folder to download files, replace them, remove old ones, create shortcuts and rewrite
 * the version file. CrearFicheroVersion and ActualizarInstalador place the version file and the
 * installer executable itself in the install folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Briravo.Installer.Link;
using System.Diagnostics;
using System.Threading;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Net;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.Reflection;

namespace Briravo.Installer.Cmds
{
	class ObtenerManifest : CommandBase
    {
        public override void Execute()
        {
			using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;

                ReportProgress(0, "Descargando manifest...");

				// The path is resolved relative to InstallUrl: a base ending in a slash keeps its
				// last path segment, and a base without one has that segment replaced by
				// "update/<AppId>".
				Uri uri = new Uri(InstallParams.InstallUrl, "update/" + InstallParams.AppId);
				string txt = wc.DownloadString(uri);

				ReportProgress(90, "Manifest descargado, procesando...");

                XmlDocument xml = new XmlDocument();
                xml.LoadXml(txt);

                ReportProgress(100, "Manifest procesado.");
                // Manifest obtenido correctamente
                InstallParams.Manifest = xml;
                // AppName is taken from the appname attribute of the manifest element.
                InstallParams.AppName = xml.SelectSingleNode("//manifest").Attributes["appname"].Value;
            }
        }
    }
	class ObtenerVersionInstalada : CommandBase
    {
        public override void Execute()
        {
            string versionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InstallParams.VERSION_FILE);
            ReportProgress(0, "Comprobando fichero de versión " + versionFile);
            // A version file beside the running executable means this is an installed copy, so the
            // install folder becomes that directory and LanzarShell is set.
            if (File.Exists(versionFile))
            {
                InstallParams.LanzarShell = true;
                InstallParams.InstallDir = AppDomain.CurrentDomain.BaseDirectory;
                ReportProgress(0, "Cargando fichero...");
                // The three lines are read in the order CrearFicheroVersion and
                // ActualizarAplicacion write them: URL, app id, version.
                using (var readFile = new StreamReader(versionFile))
                {
                    InstallParams.InstallUrl = new Uri(readFile.ReadLine());
                    InstallParams.AppId = readFile.ReadLine();
                    InstallParams.AppVersion = readFile.ReadLine();
                }
                ReportProgress(100, "Fichero cargado.");
            }
            else
            {
                InstallParams.LanzarShell = false;
            }
        }
    }
	class CrearFicheroVersion : CommandBase
    {
        public override void Execute()
        {
            ReportProgress(0, "Crear carpeta de instalación");
            if (!Directory.Exists(InstallParams.InstallDir))
                Directory.CreateDirectory(InstallParams.InstallDir);
            ReportProgress(0, "Carpeta creada.");

            string versionFile = Path.Combine(InstallParams.InstallDir, InstallParams.VERSION_FILE);
            ReportProgress(0, "Creando fichero de versión " + versionFile);
            // StreamWriter truncates any existing version file, and the line order must match what
            // ObtenerVersionInstalada reads.
            using (var writeFile = new StreamWriter(versionFile))
            {
                writeFile.WriteLine(InstallParams.InstallUrl);
                writeFile.WriteLine(InstallParams.AppId);
                writeFile.WriteLine(InstallParams.AppVersion);
            }
            ReportProgress(50, "Versión creado correctamente.");

            ReportProgress(50, "Comprobando instalador...");
            string installerPath = Path.Combine(InstallParams.InstallDir, InstallParams.INSTALLER_FILE_NAME);
            // The two paths are compared as plain strings; when the running installer is not
            // already the copy in the install folder, the entry assembly is copied there,
            // replacing any older copy.
            if (Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InstallParams.INSTALLER_FILE_NAME) != installerPath)
            {
                ReportProgress(50, "Copiando instalador...");
                File.Copy(Assembly.GetEntryAssembly().Location, installerPath, overwrite: true);
            }

            ReportProgress(100, "Ficheros creados correctamente.");
        }
	}
	class ActualizarInstalador : CommandBase
    {
        public override void Execute()
        {
			string installerPath = Path.Combine(InstallParams.InstallDir, InstallParams.INSTALLER_FILE_NAME);
			// The new installer goes to a temp file first, so the existing executable is touched
			// only after the download has finished.
			string temp = Path.GetTempFileName();
			using (var wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;

				ReportProgress(0, "Actualizando instalador...");
				DownloadUtils.DownloadFile(this, wc, InstallParams.INSTALLER_FILE_NAME, temp);
			}

			// When the running installer is the one in the install folder, it is renamed to .old
			// rather than deleted. Any earlier .old is cleared first because File.Move fails when
			// its destination exists.
			if (Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InstallParams.INSTALLER_FILE_NAME) == installerPath)
			{
				string installerPathOld = installerPath + ".old";
				if (File.Exists(installerPathOld))
				{
					ReportProgress(0, "Eliminar instalador anterior...");
					File.Delete(installerPathOld);
				}
				ReportProgress(0, "Renombrar instalador actual...");
				File.Move(Assembly.GetEntryAssembly().Location, installerPathOld);
			}
			else if (File.Exists(installerPath))
			{
				ReportProgress(0, "Eliminar instalador en la ruta de destino...");
				File.Delete(installerPath);
			}

			ReportProgress(0, "Copiar instalador actualizado...");
			// By this point installerPath has been renamed away or deleted, which File.Move needs
			// because it does not overwrite.
			File.Move(temp, installerPath);
		}
	}
	class ActualizarAplicacion : CommandBase
    {
        /// <summary>
        /// Pairs a downloaded temp file with its destination path and the action to apply to it.
        /// </summary>
        private class FileDownload
        {
            public string TempFile { get; set; }
            public string Filename { get; set; }
            public string Action { get; set; }
        }

        private const string ACTION_COPY = "copy";
        private const string ACTION_UNZIP = "unzip";
        public override void Execute()
        {
            // Every file is downloaded before the install folder is changed, so a failed download
            // leaves the installed files as they were.
            List<FileDownload> files = new List<FileDownload>();
            FileDownload fd;
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;

                ReportProgress(0, "Descargando actualización...");

                // Crear fichero temporal
                // Descargar los ficheros
                foreach (XmlNode n in InstallParams.Manifest.SelectNodes("//add/file"))
                {
                    fd = CreateFileDownload(n);
                    files.Add(fd);

                    // The server name always comes from the name attribute, even when rename gives
                    // a different destination.
                    DownloadUtils.DownloadFile(this, wc, n.Attributes["name"].Value, fd.TempFile);
                }
            }

			// Files are replaced only once the shell is closed; this throws after about ten
			// seconds if the shell is still running.
			CheckShellNotRunning();

			var filesAdded = UpdateFiles(files);

            // Borrar los ficheros que no son necesarios
            foreach (XmlNode n in InstallParams.Manifest.SelectNodes("//remove/file"))
            {
                // Remove entries go through RutaEnCarpeta, so a name leading outside the install
                // folder throws instead of deleting anything.
                string fileToRemove = RutaEnCarpeta(InstallParams.InstallDir, n.Attributes["name"].Value);
                if (File.Exists(fileToRemove))
                {
                    ReportProgress(0, "Eliminando " + fileToRemove);
                    File.Delete(fileToRemove);
                }
            }

            //Crear los accesos directos solo de los ejecutables que se refiere como link
            foreach (XmlNode n in InstallParams.Manifest.SelectNodes("//links/link"))
            {
                // Shortcuts are made only for files that did not exist before this update, matched
                // by file name alone. An existing executable that was just replaced gets no new
                // shortcut.
                string name = n.Attributes["name"].Value;

				//Solo crear links de los ejecutables que se han actualizado
				if (filesAdded.Exists(f => Path.GetFileName(f) == name))
				{
					CreateShortcut(Environment.SpecialFolder.Desktop, name, n);
					CreateShortcut(Environment.SpecialFolder.Programs, name, n);
				}
			}

            // Crear un fichero txt con la versión que se instala
            InstallParams.AppVersion = InstallParams.Manifest.SelectSingleNode("//manifest")
                .Attributes["appversion"].Value;
            // The manifest's appversion is stored and written as the third line, so the next
            // ObtenerVersionInstalada sees the new version.
            string versionFilePath = Path.Combine(InstallParams.InstallDir, InstallParams.VERSION_FILE);
            ReportProgress(0, "Actualizando versión " + versionFilePath);
            using (var writeFile = new StreamWriter(versionFilePath))
            {
                writeFile.WriteLine(InstallParams.InstallUrl);
                writeFile.WriteLine(InstallParams.AppId);
                writeFile.WriteLine(InstallParams.AppVersion);
            }
            ReportProgress(100, "Versión " + InstallParams.AppVersion + " actualizada correctamente.");
        }

        /// <summary>
        /// Saves a .lnk named from linkname in the given special folder, pointing at the file in
        /// the install folder with that folder as the working directory. The desc and linkname
        /// attributes are required, and iconindex, when present, picks an icon from the target file
        /// itself.
        /// </summary>
        private void CreateShortcut(Environment.SpecialFolder folder, string name, XmlNode n)
        {
            ReportProgress(0, "Creando acceso directo para " + name);
            using (ShellLink link = new ShellLink())
            {
                link.Target = Path.Combine(InstallParams.InstallDir, name);
                link.WorkingDirectory = InstallParams.InstallDir;
                link.Description = n.Attributes["desc"].Value;
                link.DisplayMode = ShellLink.LinkDisplayMode.edmNormal;
                if (n.Attributes["iconindex"] != null)
                {
                    link.IconPath = Path.Combine(InstallParams.InstallDir, name);
                    link.IconIndex = int.Parse(n.Attributes["iconindex"].Value);
                }
                // RutaEnCarpeta keeps a linkname that contains path parts inside the special
                // folder.
                link.Save(RutaEnCarpeta(Environment.GetFolderPath(folder),
                    n.Attributes["linkname"].Value + ".lnk"));
            }
        }

        /// <summary>
        /// Moves or extracts each downloaded file into the install folder and returns the full
        /// paths that did not exist beforehand. An action other than copy or unzip is ignored.
        /// </summary>
        private List<string> UpdateFiles(List<FileDownload> files)
        {
            ReportProgress(0, "Actualizando ficheros...");

			List<string> filesAdded = new List<string>();

			int i = 0;
			foreach (var fd in files)
			{
				if (fd.Action == ACTION_COPY)
                {
                    string fp = RutaEnCarpeta(InstallParams.InstallDir, fd.Filename);
                    // Progress is the share of files already handled: with 4 files it reports 0,
                    // 25, 50 and 75.
                    ReportProgress(i * 100 / files.Count, "Actualizando " + fp);
                    // An existing file is deleted first because File.Move does not overwrite; only
                    // files that were missing are recorded as added.
                    if (File.Exists(fp))
                        File.Delete(fp);
                    else
						filesAdded.Add(fp);

					File.Move(fd.TempFile, fp);
                }
                else if (fd.Action == ACTION_UNZIP)
                {
                    int j = 0;
					using (ZipStorer zip = ZipStorer.Open(fd.TempFile, FileAccess.Read))
					{
						var list = zip.ReadCentralDir();
						foreach (ZipStorer.ZipFileEntry entry in list)
						{
                            // Entry names are resolved against the install folder, so an entry
                            // such as ..\x.dll is rejected rather than written outside it.
                            string fullName = RutaEnCarpeta(InstallParams.InstallDir, entry.FilenameInZip);
							// Progress restarts for each archive and counts its entries. An empty
							// archive runs no iterations, so list.Count is never zero in this
							// division.
							ReportProgress(j * 100 / list.Count, "Descomprimiendo " + fullName);
                            if (!File.Exists(fullName))
										filesAdded.Add(fullName);

							zip.ExtractFile(entry, fullName);

                            j++;
                        }
                    }
                    // The temp archive is deleted only after the using block has closed it.
                    File.Delete(fd.TempFile);
                }
                i++;
            }

			return filesAdded;
        }

		private void CheckShellNotRunning()
		{
			ReportProgress(0, "Comprobando aplicaciones en ejecución...");
			var shell = Path.Combine(InstallParams.InstallDir, InstallParams.SHELL_FILE_NAME);

			// There are up to ten one-second waits, with progress rising 10, 20 and so on up to
			// 100.
			int maxSegundos = 10;
			int contador = 0;
			bool encontrado = false;
			// encontrado is assigned before the counter test, so after the tenth wait one more
			// check runs and its result decides whether to throw.
			while ((encontrado = IsShellRunning(shell)) && contador < maxSegundos)
			{
				Thread.Sleep(new TimeSpan(0, 0, 1));
				contador++;
				ReportProgress(contador * 100 / maxSegundos, "");
			}

			if (encontrado)
			{
				throw new ApplicationException("La aplicación (" + shell +
					") esta ejecutandose.\r\n" +
					"Cierra la aplicación y reintenta la actualización.");
			}
		}

		private bool IsShellRunning(string shell)
		{
			// Reading MainModule throws for processes this one may not inspect, and those are
			// skipped. The match is an exact, case-sensitive comparison with the full path.
			foreach (var p in Process.GetProcesses())
			{
				try
				{
					if (p.MainModule.FileName == shell)
					{
						return true;
					}
				}
				catch { }
				
			}
			return false;
		}

		private static FileDownload CreateFileDownload(XmlNode n)
        {
            FileDownload fd = new FileDownload();
            fd.TempFile = Path.GetTempFileName();
            // Filename is an absolute path. When rename is present it replaces the destination
            // name, while the download still uses name.
            fd.Filename = Path.Combine(InstallParams.InstallDir, n.Attributes["name"].Value);
            if (n.Attributes["rename"] != null)
            {
                fd.Filename = Path.Combine(InstallParams.InstallDir, n.Attributes["rename"].Value);
            }
            if (n.Attributes["action"] != null)
            {
                fd.Action = n.Attributes["action"].Value;
            }
            else
            {
                // Without an action attribute, the file is copied as is.
                fd.Action = ACTION_COPY;
            }
            return fd;
        }

        // Ruta de un nombre del manifest o del zip dentro de la carpeta; no admite uno que salga de ella
        private static string RutaEnCarpeta(string carpeta, string nombre)
        {
            // Combining with "." and normalizing gives the folder's full path. The added trailing
            // separator stops a sibling such as C:\AppX from passing as inside C:\App.
            string raiz = Path.GetFullPath(Path.Combine(carpeta, ".")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string ruta = Path.GetFullPath(Path.Combine(raiz, nombre));
            // Example: folder C:\App with name ..\x.dll gives C:\x.dll, which does not start with
            // C:\App\, so it throws. An absolute nombre replaces the folder in Path.Combine and is
            // checked the same way.
            if (!ruta.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new ApplicationException("El fichero " + nombre + " queda fuera de la carpeta " + raiz);
            return ruta;
        }
    }
}
