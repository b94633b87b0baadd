/*
 * Builds a fixed-size registration dialog. Its controls sit on a rounded card panel that is kept
 * centered in the client area, and each control is placed by a running vertical offset. The create
 * button validates the three fields and the terms box locally, then awaits SupabaseManager.SignUp.
 * On success it stores the email in RegisteredEmail, shows a confirmation and closes with
 * DialogResult.OK; otherwise it writes the reason into the status label. A logo is looked up in an
 * images folder, starting at the application base directory and climbing through parent
 * directories.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

namespace SelnoLix
{
    public class RegisterForm : Form
    {
        /// <summary>
        /// Palette shared by all controls; lblStatus switches between colorError and colorAccent to
        /// tell errors apart from progress messages.
        /// </summary>
        private Color colorBg = ColorTranslator.FromHtml("#05050b");
        private Color colorCard = ColorTranslator.FromHtml("#0e101d");
        private Color colorInput = Color.FromArgb(45, 45, 45);
        private Color colorText = Color.FromArgb(240, 240, 240);
        private Color colorTextSec = Color.FromArgb(160, 160, 160);
        private Color colorAccent = Color.FromArgb(99, 102, 241);
        private Color colorError = Color.FromArgb(239, 68, 68);

        private TextBox txtEmail;
        private TextBox txtPassword;
        private TextBox txtConfirmPassword;
        private CheckBox chkTerms;
        private LinkLabel lnkTerms;
        private RoundedButton btnCreate;
        private Button btnCancel;
        private Label lblStatus;
        private PictureBox pbLogo;
        private Panel pnlCard;

        /// <summary>
        /// Stays empty until a sign-up succeeds, so callers can read it after the dialog returns OK
        /// to learn which address was registered.
        /// </summary>
        public string RegisteredEmail { get; private set; } = "";

        public RegisterForm()
        {
            // Must run before LoadLogo, because LoadLogo writes into pbLogo, which is created
            // here.
            InitializeComponent();
            LoadLogo(); // Cargar logo directamente
        }

        /// <summary>
        /// Stacks controls top to bottom through yPos: logo at 20, title at 90, email label at 130
        /// and its box at 155, and each later field block 75 lower, ending with terms at 355,
        /// create at 415, cancel at 470 and status at 510. Horizontal positions come from the
        /// card's 420 width, so contentWidth is 420 − 2×30 = 360.
        /// </summary>
        private void InitializeComponent()
        {
            this.Size = new Size(500, 750); // Un poco más alto para los checkbox
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Crear Nueva Cuenta";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = colorBg;
            this.ForeColor = colorText;

            // Tarjeta Central (Más alta para caber todo)
            pnlCard = new Panel
            {
                Size = new Size(420, 650),
                BackColor = colorCard,
                Padding = new Padding(30)
            };
            pnlCard.Resize += (s, e) => SetRoundedRegion(pnlCard, 25);
            this.Resize += (s, e) => CenterCard();

            // --- LOGO ---
            int yPos = 20;

            // Contenedor centrado manual
            int paddingLeft = 30;
            int contentWidth = pnlCard.Width - (paddingLeft * 2);

            // LOGO (Dentro de la tarjeta)
            pbLogo = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(180, 60),
                // Centrar horizontalmente dentro de la tarjeta
                Location = new Point((pnlCard.Width - 180) / 2, yPos),
                BackColor = Color.Transparent
            };
            pnlCard.Controls.Add(pbLogo);

            yPos += 70;

            // TÍTULO
            Label lblTitle = new Label
            {
                Text = "Crear Cuenta",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = true,
                ForeColor = colorText
            };
            lblTitle.Location = new Point((pnlCard.Width - lblTitle.PreferredWidth) / 2, yPos);
            pnlCard.Controls.Add(lblTitle);

            yPos += 40;

            // --- EMAIL ---
            pnlCard.Controls.Add(CreateLabel("Correo Electrónico:", paddingLeft, yPos));
            yPos += 25;

            Panel pnlEmail = CreateInputContainer(paddingLeft, yPos, contentWidth);
            txtEmail = CreateInternalTextBox();
            pnlEmail.Controls.Add(txtEmail);
            pnlCard.Controls.Add(pnlEmail);

            yPos += 50;

            // --- PASSWORD ---
            pnlCard.Controls.Add(CreateLabel("Contraseña:", paddingLeft, yPos));
            yPos += 25;

            Panel pnlPass = CreateInputContainer(paddingLeft, yPos, contentWidth);
            txtPassword = CreateInternalTextBox();
            txtPassword.PasswordChar = '•';
            pnlPass.Controls.Add(txtPassword);
            pnlCard.Controls.Add(pnlPass);

            yPos += 50;

            // --- REPEAT PASSWORD ---
            pnlCard.Controls.Add(CreateLabel("Repetir Contraseña:", paddingLeft, yPos));
            yPos += 25;

            Panel pnlConfirm = CreateInputContainer(paddingLeft, yPos, contentWidth);
            txtConfirmPassword = CreateInternalTextBox();
            txtConfirmPassword.PasswordChar = '•';
            pnlConfirm.Controls.Add(txtConfirmPassword);
            pnlCard.Controls.Add(pnlConfirm);

            yPos += 50;

            // --- TERMS ---
            chkTerms = new CheckBox
            {
                Text = "He leído y acepto los",
                Location = new Point(paddingLeft, yPos),
                AutoSize = true,
                Font = new Font("Segoe UI", 9),
                ForeColor = colorTextSec,
                Cursor = Cursors.Hand
            };
            pnlCard.Controls.Add(chkTerms);

            lnkTerms = new LinkLabel
            {
                Text = "Términos y Condiciones",
                Location = new Point(paddingLeft + 130 + 5, yPos + 1),
                AutoSize = true,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                LinkColor = colorAccent,
                ActiveLinkColor = ControlPaint.Light(colorAccent),
                VisitedLinkColor = colorAccent
            };

            lnkTerms.LinkClicked += (s, e) => {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://terms.example/app/tyc.html",
                        UseShellExecute = true
                    });
                }
                catch { }
            };
            pnlCard.Controls.Add(lnkTerms);

            yPos += 60;

            // --- BUTTONS ---
            btnCreate = new RoundedButton
            {
                Text = "REGISTRARSE",
                Location = new Point(paddingLeft, yPos),
                Width = contentWidth,
                Height = 45,
                BackColor = colorAccent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            btnCreate.Click += BtnCreate_Click;
            pnlCard.Controls.Add(btnCreate);

            yPos += 55;

            btnCancel = new Button
            {
                Text = "Cancelar",
                Location = new Point(paddingLeft, yPos),
                Width = contentWidth,
                Height = 35,
                BackColor = Color.Transparent,
                ForeColor = colorTextSec,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.FlatAppearance.MouseOverBackColor = Color.Transparent;
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            pnlCard.Controls.Add(btnCancel);

            yPos += 40;

            // --- STATUS ---
            lblStatus = new Label
            {
                Text = "",
                Location = new Point(paddingLeft, yPos),
                AutoSize = false,
                Width = contentWidth,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = colorError,
                Font = new Font("Segoe UI", 9)
            };
            pnlCard.Controls.Add(lblStatus);

            this.Controls.Add(pnlCard);
            CenterCard();
            SetRoundedRegion(pnlCard, 25);
        }

        // --- HELPERS UI ---

        private void CenterCard()
        {
            // Skips the move before pnlCard exists or while the client area has no size; otherwise
            // the card is offset by half the leftover space on each axis.
            if (pnlCard != null && this.ClientSize.Width > 0 && this.ClientSize.Height > 0)
                pnlCard.Location = new Point((this.ClientSize.Width - pnlCard.Width) / 2, (this.ClientSize.Height - pnlCard.Height) / 2);
        }

        private void SetRoundedRegion(Control c, int radius)
        {
            // Zero-sized controls are skipped; the card's Resize handler calls this again, so the
            // clip follows the card's new size.
            if (c != null && c.Width > 0 && c.Height > 0)
            {
                // The Region is built from the path, so the path can be disposed afterwards.
                using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, c.Width, c.Height), radius))
                {
                    c.Region = new Region(path);
                }
            }
        }

        /// <summary>
        /// Traces the corners clockwise from the top-left, moving one d×d arc box to each corner;
        /// for radius 25, d is 50, so the top-right box starts at bounds.Right − 50 and the bottom
        /// ones at bounds.Bottom − 50. Radius 0 gives a plain rectangle.
        /// </summary>
        private GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            int d = radius * 2;
            Size size = new Size(d, d);
            Rectangle arc = new Rectangle(bounds.Location, size);
            GraphicsPath path = new GraphicsPath();
            if (radius == 0) { path.AddRectangle(bounds); return path; }
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - d;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - d;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        private Label CreateLabel(string text, int x, int y)
        {
            return new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = colorTextSec, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        }

        /// <summary>
        /// Returns a 40-pixel-high panel with a 2-pixel accent strip docked along its bottom edge;
        /// the caller adds the text box to it.
        /// </summary>
        private Panel CreateInputContainer(int x, int y, int w)
        {
            Panel p = new Panel { Location = new Point(x, y), Size = new Size(w, 40), BackColor = colorInput, Padding = new Padding(5) };
            Panel line = new Panel { Dock = DockStyle.Bottom, Height = 2, BackColor = colorAccent };
            p.Controls.Add(line);
            return p;
        }

        private TextBox CreateInternalTextBox()
        {
            // Borderless and the same color as its container, so the container and its strip make
            // up the visible field.
            return new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11), BackColor = colorInput, ForeColor = Color.White, BorderStyle = BorderStyle.None };
        }

        // --- CARGA DE RECURSOS ---
        private void LoadLogo()
        {
            // At each directory level only images/logo is tried, with the extensions in this
            // order, so logo.png wins over logo.jpg in the same folder; the first level with a
            // match ends the climb.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] ext = { ".png", ".jpg", ".jpeg", ".webp" };
            string foundImage = "";

            DirectoryInfo dirInfo = new DirectoryInfo(baseDir);
            while (dirInfo != null)
            {
                string imagesPath = Path.Combine(dirInfo.FullName, "images");
                if (Directory.Exists(imagesPath))
                {
                    foreach (var e in ext)
                    {
                        string f = Path.Combine(imagesPath, "logo" + e);
                        if (File.Exists(f)) { foundImage = f; break; }
                    }
                }
                if (!string.IsNullOrEmpty(foundImage)) break;
                dirInfo = dirInfo.Parent;
                // Stops climbing once the parent's full path is shorter than three characters, so
                // that directory is never searched.
                if (dirInfo != null && dirInfo.FullName.Length < 3) break;
            }

            if (!string.IsNullOrEmpty(foundImage) && File.Exists(foundImage))
            {
                // Any failure while opening or decoding the file leaves the picture box without an
                // image.
                try
                {
                    // The picture box gets a copy of the image, which needs no open stream.
                    using (var fs = new FileStream(foundImage, FileMode.Open, FileAccess.Read))
                    using (var image = Image.FromStream(fs))
                    {
                        pbLogo.Image = new Bitmap(image);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure returns with its message: empty
        /// field, unchecked terms, mismatch (which also clears the confirm box), then length. All
        /// fields are trimmed first, so " abc123 " and "abc123" match and count as six characters.
        /// </summary>
        private async void BtnCreate_Click(object sender, EventArgs e)
        {
            string email = txtEmail.Text.Trim();
            string password = txtPassword.Text.Trim();
            string confirm = txtConfirmPassword.Text.Trim();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(confirm))
            {
                lblStatus.Text = "Todos los campos son obligatorios.";
                return;
            }

            if (!chkTerms.Checked)
            {
                lblStatus.Text = "Debes aceptar los términos y condiciones.";
                return;
            }

            if (password != confirm)
            {
                lblStatus.Text = "Las contraseñas no coinciden.";
                txtConfirmPassword.Clear();
                return;
            }

            if (password.Length < 6)
            {
                lblStatus.Text = "La contraseña debe tener al menos 6 caracteres.";
                return;
            }

            // Feedback visual
            btnCreate.Enabled = false;
            // Disabled so that neither a second sign-up nor a cancel can start while the await is
            // pending.
            btnCancel.Enabled = false;
            chkTerms.Enabled = false;
            lblStatus.ForeColor = colorAccent;
            lblStatus.Text = "Creando cuenta...";

            try
            {
                // A false result shows an error in place of "Creando cuenta...", and the finally
                // block re-enables the controls.
                bool ok = await SupabaseManager.SignUp(email, password);
                if (ok)
                {
                    RegisteredEmail = email;
                    MessageBox.Show("¡Cuenta creada con éxito!\n\nPor favor, revisa tu bandeja de entrada y confirma tu email antes de iniciar sesión.", "Registro Completado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    lblStatus.ForeColor = colorError;
                    lblStatus.Text = "No se pudo crear la cuenta.";
                }
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = colorError;
                // Exceptions from SignUp are mapped by a substring of their message, and anything
                // unmatched is shown raw after "Error: ".
                if (ex.Message.Contains("registered")) lblStatus.Text = "Este email ya está registrado.";
                else if (ex.Message.Contains("validate email")) lblStatus.Text = "El formato del email no es válido.";
                else lblStatus.Text = "Error: " + ex.Message;
            }
            finally
            {
                // Only a successful sign-up sets DialogResult to OK, so every other outcome gets
                // its controls back.
                if (this.DialogResult != DialogResult.OK)
                {
                    btnCreate.Enabled = true;
                    btnCancel.Enabled = true;
                    chkTerms.Enabled = true;
                }
            }
        }

        // Clase interna para botón redondeado simple
        public class RoundedButton : Button
        {
            public RoundedButton()
            {
                this.FlatStyle = FlatStyle.Flat;
                this.FlatAppearance.BorderSize = 0;
                this.Cursor = Cursors.Hand;
                this.SizeChanged += (s, e) => UpdateRegion();
            }

            private void UpdateRegion()
            {
                // Clips the button to corners with a 20-pixel diameter, and runs on every
                // SizeChanged; zero-sized buttons are skipped.
                if (this.Width == 0 || this.Height == 0) return;
                using (var path = new GraphicsPath())
                {
                    path.AddArc(0, 0, 20, 20, 180, 90);
                    path.AddArc(this.Width - 21, 0, 20, 20, 270, 90);
                    path.AddArc(this.Width - 21, this.Height - 21, 20, 20, 0, 90);
                    path.AddArc(0, this.Height - 21, 20, 20, 90, 90);
                    path.CloseFigure();
                    this.Region = new Region(path);
                }
            }

            protected override void OnPaint(PaintEventArgs pevent)
            {
                base.OnPaint(pevent);
                // Builds the region on the first paint if no size change has done so yet.
                if (this.Region == null) UpdateRegion();
            }
        }
    }
}
