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

        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Size = new Size(1000, 700);
            this.Text = "SelnoLix";
            this.BackColor = colorBg;
        }
    }
}
