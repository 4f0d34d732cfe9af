/*
 * Runs Instalacion end to end against a local update server. Servir writes a manifest and the
 * files it names into a temporary folder, which is reached through a file: URL. Instalar runs the
 * installation in this process, and Arrancar starts the installed installer as a separate mono
 * process. xUnit builds a new instance for each test, so every test gets fresh servidor and dir
 * folders. The update test installs first and then launches the installed copy without arguments,
 * relying on what that first install left in dir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Briravo.Installer.Tests
{
    // El servidor de actualizaciones se sirve como carpeta (update/<AppId>, updatefile/<nombre>) por una URL file:
    public class InstalacionTests
    {
        /// <summary>
        /// Folder of the test assembly; the installer and Briravo.Shell.exe built beside it are the
        /// files the fake server hands out.
        /// </summary>
        private readonly string bin = Path.GetDirectoryName(typeof(InstalacionTests).Assembly.Location);
        private readonly string servidor = Carpeta();
        private readonly string dir = Carpeta();
        private string Url { get { return new Uri(servidor + "/").ToString(); } }

        /// <summary>
        /// Creates an empty folder with a random 32-hex-digit name under the temp path; nothing
        /// here deletes it afterwards.
        /// </summary>
        private static string Carpeta()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        /// <summary>
        /// Publishes a version for app id "app". The manifest always adds Briravo.Shell.exe and
        /// unzips datos.zip; add goes inside the add element and resto goes after it. datos.zip
        /// holds one entry, datos/a.txt, containing the datos text.
        /// </summary>
        private void Servir(string version, string datos, string add = "", string resto = "")
        {
            Directory.CreateDirectory(Path.Combine(servidor, "update"));
            File.WriteAllText(Path.Combine(servidor, "update", "app"),
                "<manifest appname='App' appversion='" + version + "'><add><file name='Briravo.Shell.exe'/>" +
                "<file name='datos.zip' action='unzip'/>" + add + "</add>" + resto + "</manifest>");
            string files = Path.Combine(servidor, "updatefile");
            Directory.CreateDirectory(files);
            File.Copy(Path.Combine(bin, InstallParams.INSTALLER_FILE_NAME), Path.Combine(files, InstallParams.INSTALLER_FILE_NAME), true);
            File.Copy(Path.Combine(bin, InstallParams.SHELL_FILE_NAME), Path.Combine(files, InstallParams.SHELL_FILE_NAME), true);
            File.Copy(Path.Combine(bin, InstallParams.SHELL_FILE_NAME), Path.Combine(files, "Briravo.Nuevo.exe"), true);
            // ZipArchiveMode.Create opens the path with CreateNew, so a second Servir call for a
            // new version would throw if the old zip were still there.
            File.Delete(Path.Combine(files, "datos.zip"));
            using (var zip = ZipFile.Open(Path.Combine(files, "datos.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("datos/a.txt").Open()))
                w.Write(datos);
        }

        /// <summary>
        /// Runs the whole chain synchronously on this thread; exceptions reach the caller, and a
        /// run that returns without calling FinishedCallback fails the assert.
        /// </summary>
        private void Instalar(params string[] args)
        {
            bool terminado = false;
            new Instalacion(args) { FinishedCallback = () => terminado = true }.Execute();
            Assert.True(terminado);
        }

        [Fact]
        public void PrimeraInstalacionEnCarpetaVacia()
        {
            Servir("1.0", "uno");

            Instalar(Url, "app", dir);

            Assert.Equal(new[] { Url, "app", "1.0" }, File.ReadAllLines(Path.Combine(dir, InstallParams.VERSION_FILE)));
            Assert.Equal(File.ReadAllBytes(Path.Combine(bin, InstallParams.INSTALLER_FILE_NAME)), File.ReadAllBytes(Path.Combine(dir, InstallParams.INSTALLER_FILE_NAME)));
            Assert.True(File.Exists(Path.Combine(dir, InstallParams.SHELL_FILE_NAME)));
            Assert.Equal("uno", File.ReadAllText(Path.Combine(dir, "datos", "a.txt")));
        }

        [Fact]
        public void SinInstalarNiArgumentosMuestraElUso()
        {
            var ex = Assert.Throws<ApplicationException>(() => Instalar());
            Assert.StartsWith("Uso: ", ex.Message);
        }

        // Un nombre del manifest o del zip que sale de la carpeta (aquí una ruta absoluta) no escribe ni borra fuera de ella
        [Theory]
        [InlineData("<file name='fuera.zip' action='unzip'/>", "")]
        [InlineData("<file name='Briravo.Nuevo.exe' rename='{0}'/>", "")]
        [InlineData("", "<remove><file name='{0}'/></remove>")]
        [InlineData("<file name='Briravo.Nuevo.exe'/>", "<links><link name='Briravo.Nuevo.exe' linkname='{0}' desc='x'/></links>")]
        public void NoSaleDeLaCarpetaDeInstalacion(string add, string resto)
        {
            // fuera lives in the server folder, outside dir. Each case points at it by absolute
            // path: as a zip entry name, a rename target, a file to remove, or a link name.
            string fuera = Path.Combine(servidor, "fuera.txt");
            Servir("1.0", "uno", string.Format(add, fuera), string.Format(resto, fuera));
            File.WriteAllText(fuera, "x");
            using (var zip = ZipFile.Open(Path.Combine(servidor, "updatefile", "fuera.zip"), ZipArchiveMode.Create))
                zip.CreateEntry(fuera);

            // Every case must abort with ApplicationException, leaving fuera with its "x" contents
            // and with no fuera.txt.lnk beside it.
            Assert.Throws<ApplicationException>(() => Instalar(Url, "app", dir));

            Assert.Equal("x", File.ReadAllText(fuera));
            Assert.False(File.Exists(fuera + ".lnk"));
        }

        // Arranca el Briravo.Installer.exe instalado, como el usuario; necesita un DISPLAY (xvfb-run)
        private string Arrancar(string home)
        {
            // Runs the installed installer under mono with no arguments, as a user would; HOME
            // points at a temporary folder so desktop and home links land there.
            var psi = new ProcessStartInfo("mono", Path.Combine(dir, InstallParams.INSTALLER_FILE_NAME))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = home
            };
            psi.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(psi))
            {
                // Stdout is read asynchronously before waiting, so the child cannot block on a
                // full pipe while the test waits for it to exit.
                var salida = p.StandardOutput.ReadToEndAsync();
                bool terminado = p.WaitForExit(60000);
                if (!terminado)
                    p.Kill();
                Assert.True(terminado, "El instalador no terminó");
                return salida.Result;
            }
        }

        [Fact]
        public void ActualizaLaCarpetaInstaladaYArrancaElShell()
        {
            Servir("1.0", "uno");
            Instalar(Url, "app", dir);
            File.WriteAllText(Path.Combine(dir, "viejo.txt"), "");
            // Version 2.0 adds Briravo.Nuevo.exe, removes viejo.txt and asks for two links, of
            // which only Nuevo carries iconindex.
            Servir("2.0", "dos", "<file name='Briravo.Nuevo.exe'/>", "<remove><file name='viejo.txt'/></remove>" +
                "<links><link name='Briravo.Shell.exe' linkname='Shell' desc='Shell'/>" +
                "<link name='Briravo.Nuevo.exe' linkname='Nuevo' desc='Nuevo' iconindex='0'/></links>");
            string home = Carpeta();
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));

            Assert.Contains("Briravo.Shell iniciado", Arrancar(home));

            Assert.Equal("2.0", File.ReadAllLines(Path.Combine(dir, InstallParams.VERSION_FILE))[2]);
            Assert.Equal("dos", File.ReadAllText(Path.Combine(dir, "datos", "a.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "viejo.txt")));
            Assert.True(File.Exists(Path.Combine(dir, InstallParams.INSTALLER_FILE_NAME + ".old")));
            // The .lnk file is binary, but ShellLink stores the target as encoded bytes, so an
            // ASCII path shows up in the text read back.
            string link = File.ReadAllText(Path.Combine(home, "Desktop", "Nuevo.lnk"));
            Assert.Contains(Path.Combine(dir, "Briravo.Nuevo.exe"), link);
            Assert.True(File.Exists(Path.Combine(home, "Nuevo.lnk")));
            // Only the link with iconindex is expected: Nuevo appears on the desktop and in home,
            // while Shell gets no desktop link.
            Assert.False(File.Exists(Path.Combine(home, "Desktop", "Shell.lnk")));

            // Misma versión: no hay nada que actualizar, solo se arranca el shell
            File.Delete(Path.Combine(home, "Desktop", "Nuevo.lnk"));
            Assert.Contains("Briravo.Shell iniciado", Arrancar(home));
            // The link deleted before this run must stay gone, because with an unchanged version
            // no link step runs.
            Assert.False(File.Exists(Path.Combine(home, "Desktop", "Nuevo.lnk")));
        }
    }
}
