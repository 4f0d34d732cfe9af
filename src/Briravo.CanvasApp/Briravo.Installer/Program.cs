/*
 * Main shows FormProgreso, which drives Instalacion. Instalacion chains commands that share state
 * through the static InstallParams: ObtenerVersionInstalada runs first, then the install settings
 * are taken from the command line or left as already stored, then ObtenerManifest runs, then a
 * queue of steps chosen from the manifest version.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Briravo.Installer.Cmds;

namespace Briravo.Installer
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormProgreso(args));
        }
    }

    // Encadena los comandos de la instalación: cada uno arranca el siguiente desde su FinishedCallback
    class Instalacion : CommandBase
    {
        private readonly string[] args;

        public Instalacion(string[] args)
        {
            this.args = args;
        }

        public override void Execute()
        {
            Ejecutar(new ObtenerVersionInstalada(), VersionObtenida);
        }

        private void Ejecutar(CommandBase cmd, Action siguiente)
        {
            cmd.ProgressChanged += (s, e) => ReportProgress(e.Progress, e.Message);
            cmd.FinishedCallback = siguiente;
            cmd.Execute();
            // The callback is called right after Execute returns, so each next step runs nested
            // inside the previous one, and an exception skips the rest of the chain.
            cmd.FinishedCallback();
        }

        private void VersionObtenida()
        {
            // With LanzarShell set, args is ignored and the values already in InstallParams are
            // used; otherwise fewer than three arguments stop the run, and extra ones are ignored.
            if (!InstallParams.LanzarShell)
            {
                if (args.Length < 3)
                    throw new ApplicationException("Uso: " + InstallParams.INSTALLER_FILE_NAME + " <installUrl> <appId> <installDir>");
                InstallParams.InstallUrl = new Uri(args[0]);
                InstallParams.AppId = args[1];
                InstallParams.InstallDir = args[2];
            }
            Ejecutar(new ObtenerManifest(), ManifestObtenido);
        }

        private void ManifestObtenido()
        {
            // A manifest without a manifest element or an appversion attribute makes this line
            // throw.
            string version = InstallParams.Manifest.SelectSingleNode("//manifest").Attributes["appversion"].Value;
            var comandos = new Queue<CommandBase>();
            if (!InstallParams.LanzarShell)
                comandos.Enqueue(new CrearFicheroVersion());
            // A first install always queues all three steps. In LanzarShell mode, a stored 1.0
            // against manifest 2.0 queues both updates, while 2.0 against 2.0 leaves the queue
            // empty.
            if (!InstallParams.LanzarShell || InstallParams.AppVersion != version)
            {
                comandos.Enqueue(new ActualizarInstalador());
                comandos.Enqueue(new ActualizarAplicacion());
            }
            Siguiente(comandos);
        }

        private void Siguiente(Queue<CommandBase> comandos)
        {
            if (comandos.Count > 0)
                Ejecutar(comandos.Dequeue(), () => Siguiente(comandos));
            else
                FinishedCallback();
        }
    }
}
