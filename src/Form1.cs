using System.Drawing;
using System.Windows.Forms;

namespace SelnoLix
{
    /// <summary>
    /// Main window, which Program.Main opens after a good sign-in.
    /// </summary>
    public class Form1 : Form
    {
        private Color colorBg = ColorTranslator.FromHtml("#05050b");
        private Color colorText = Color.FromArgb(240, 240, 240);

        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Size = new Size(1000, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "SelnoLix";
            this.BackColor = colorBg;
            this.ForeColor = colorText;
        }
    }
}
