using System.Windows.Forms;

namespace SelnoLix
{
    /// <summary>
    /// The program's Windows Forms defaults, which newer frameworks generate and net48 lacks.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
