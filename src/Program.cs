/*
 * Starts the application: initializes SupabaseManager synchronously, shows LoginForm as a modal
 * dialog and runs Form1 only when it returns OK. Any exception in this sequence is shown in a
 * message box with its message and stack trace.
 */
using System;
using System.Windows.Forms;

namespace SelnoLix
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();

            try
            {
                // Wait blocks until initialization finishes and wraps failures in an
                // AggregateException, which is why the catch prefers InnerException.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await SupabaseManager.InitializeAsync();
                }).Wait();

                if (new LoginForm().ShowDialog() == DialogResult.OK)
                {
                    Application.Run(new Form1());
                }
                else
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                string msg = (ex.InnerException != null) ? ex.InnerException.Message : ex.Message;
                string st = (ex.InnerException != null) ? ex.InnerException.StackTrace : ex.StackTrace;
                MessageBox.Show($"Error crítico al iniciar la aplicación:\n{msg}\n\nDetalles:\n{st}", "Error de Inicio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }    
    }
}
