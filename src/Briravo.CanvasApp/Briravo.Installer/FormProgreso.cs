/*
 * Shows a small dialog while an Instalacion runs on a worker thread. Progress events and the
 * finish callback arrive on that worker thread. They are passed to the UI thread with Invoke,
 * which blocks the worker until the form has handled them. An exception from Execute is logged,
 * shown as an error box, and closes the dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Briravo.Installer
{
    // Ventana de progreso: ejecuta la instalación en un hilo y muestra sus mensajes
    class FormProgreso : Form
    {
        private readonly Label lblMensaje = new Label { Dock = DockStyle.Fill };
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Bottom };
        private readonly Instalacion instalacion;
        private string ultimoMensaje = "";

        public FormProgreso(string[] args)
        {
            Text = "Briravo";
            ClientSize = new Size(420, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(lblMensaje);
            Controls.Add(progressBar);

            instalacion = new Instalacion(args);
            instalacion.ProgressChanged += (s, e) => Invoke(new Action(() => MostrarProgreso(e)));
            instalacion.FinishedCallback = () => Invoke(new Action(Finalizar));
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting the work only in OnShown means the window handle exists before the first
            // Invoke.
            new Thread(() =>
            {
                try
                {
                    instalacion.Execute();
                }
                catch (Exception ex)
                {
                    Invoke(new Action(() => MostrarError(ex)));
                }
            }).Start();
        }

        private void MostrarProgreso(ProgressArgs e)
        {
            if (InstallParams.AppName != null)
                Text = InstallParams.AppName;
            // ProgressBar keeps its default 0 to 100 range, so a Progress value outside it makes
            // this setter throw.
            progressBar.Value = e.Progress;
            // An empty message only moves the bar and keeps the last text, which Finalizar may
            // show.
            if (e.Message != "")
            {
                Log.Message(e.Message);
                lblMensaje.Text = ultimoMensaje = e.Message;
            }
        }

        private void Finalizar()
        {
            // After a launch with LanzarShell set, the installed shell is started; otherwise the
            // final message is shown as the result.
            if (InstallParams.LanzarShell)
                Process.Start(Path.Combine(InstallParams.InstallDir, InstallParams.SHELL_FILE_NAME));
            else
                MessageBox.Show(ultimoMensaje, Text);
            Close();
        }

        private void MostrarError(Exception ex)
        {
            Log.Error(ex);
            MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }
}
