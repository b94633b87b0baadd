/*
 * Builds a dark sign-in window whose controls sit at fixed positions on a rounded card kept
 * centred in the form, and handles sign-in, password recovery and registration through
 * SupabaseManager and RegisterForm. The constructor lays out the controls first, then fills in the
 * logo and any remembered credentials. A successful sign-in stores or removes the remembered
 * credentials, sets DialogResult to OK and closes the form. Remembered values are kept in
 * auth.config as two Base64 fields, each protected with DPAPI for the current user.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace SelnoLix
{
    public class LoginForm : Form
    {
        private TextBox txtEmail;
        private TextBox txtPassword;
        private RoundedButton btnLogin;
        private Button btnRegister;
        private CheckBox chkRemember;
        private LinkLabel lnkForgot;
        private Label lblStatus;
        private PictureBox pbLogo;
        private Panel pnlCard;

        /// <summary>
        /// Read by LoadCredentials at startup and written or deleted by SaveCredentials after a
        /// successful sign-in; it lives in the executable's folder.
        /// </summary>
        private string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth.config");

        // Palette
        private Color colorBg = ColorTranslator.FromHtml("#05050b");
        private Color colorCard = ColorTranslator.FromHtml("#0e101d");
        private Color colorInput = Color.FromArgb(45, 45, 45);
        private Color colorText = Color.FromArgb(240, 240, 240);
        private Color colorTextSec = Color.FromArgb(160, 160, 160);
        /// <summary>
        /// Besides styling, this value is compared against the status label's colour in
        /// BtnLogin_Click's finally block to tell a pending message from a result.
        /// </summary>
        private Color colorAccent = Color.FromArgb(99, 102, 241); // Indigo
        private Color colorError = Color.FromArgb(239, 68, 68);

        public LoginForm()
        {
            // Order matters: LoadLogo and LoadCredentials write into pbLogo and the text boxes,
            // which exist only after InitializeComponent has run.
            InitializeComponent();
            LoadLogo();
            LoadCredentials();
        }

        /// <summary>
        /// Positions are absolute within the 400x580 card and advance with a running y; with 30 px
        /// padding the content width is 400 - 60 = 340, and rows land at y = 20 (logo), 110
        /// (title), 160 and 185 (email), 235 and 260 (password), 310 (options), 360 (sign-in
        /// button), 425 (register) and 465 (status, ending at 505).
        /// </summary>
        private void InitializeComponent()
        {
            this.Size = new Size(500, 750);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "SelnoLix - Acceso";
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MinimumSize = new Size(450, 650);
            this.BackColor = colorBg;
            this.ForeColor = colorText;

            // --- Panel Principal (Card) ---
            pnlCard = new Panel
            {
                Size = new Size(400, 580),
                BackColor = colorCard,
                Padding = new Padding(30)
            };

            pnlCard.Resize += (s, e) =>
            {
                // Update rounded corners when resized
                SetRoundedRegion(pnlCard, 25);
            };

            this.Resize += (s, e) =>
            {
                // Center card manually to be sure
                CenterCard();
            };

            // --- Layout Manual (Absolute) ---
            int y = 20;
            int padding = 30;
            int contentWidth = pnlCard.Width - (padding * 2);

            // LOGO
            pbLogo = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(200, 80),
                Location = new Point((pnlCard.Width - 200) / 2, y),
                BackColor = Color.Transparent
            };
            pnlCard.Controls.Add(pbLogo);
            y += 90;

            // Bienvenido
            var lblWelcome = new Label
            {
                Text = "Bienvenido",
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                ForeColor = colorText,
                AutoSize = true
            };
            lblWelcome.Location = new Point((pnlCard.Width - lblWelcome.PreferredWidth) / 2, y);
            pnlCard.Controls.Add(lblWelcome);
            y += 50;

            // Email
            pnlCard.Controls.Add(CreateLabel("Correo Electrónico", padding, y));
            y += 25;

            var pnlEmail = CreateInputContainer(padding, y, contentWidth);
            txtEmail = CreateInternalTextBox();
            pnlEmail.Controls.Add(txtEmail);
            pnlCard.Controls.Add(pnlEmail);
            y += 50;

            // Password
            pnlCard.Controls.Add(CreateLabel("Contraseña", padding, y));
            y += 25;

            var pnlPass = CreateInputContainer(padding, y, contentWidth);
            txtPassword = CreateInternalTextBox();
            txtPassword.PasswordChar = '•';
            pnlPass.Controls.Add(txtPassword);
            pnlCard.Controls.Add(pnlPass);
            y += 50;

            // Options
            chkRemember = new CheckBox
            {
                Text = "Recordarme",
                Location = new Point(padding, y),
                AutoSize = true,
                Font = new Font("Segoe UI", 9),
                ForeColor = colorTextSec,
                Cursor = Cursors.Hand
            };
            pnlCard.Controls.Add(chkRemember);

            lnkForgot = new LinkLabel
            {
                Text = "¿Olvidaste la clave?",
                AutoSize = true,
                Font = new Font("Segoe UI", 9),
                LinkColor = colorAccent,
                ActiveLinkColor = ControlPaint.Light(colorAccent),
                VisitedLinkColor = colorAccent,
                Cursor = Cursors.Hand
            };
            // Align right: width - padding - preferredWidth
            lnkForgot.Location = new Point(pnlCard.Width - padding - lnkForgot.PreferredWidth, y);
            lnkForgot.LinkClicked += LnkForgot_Click;
            pnlCard.Controls.Add(lnkForgot);
            y += 50;

            // Login Button
            btnLogin = new RoundedButton
            {
                Text = "INICIAR SESIÓN",
                Location = new Point(padding, y),
                Width = contentWidth,
                Height = 50,
                BackColor = colorAccent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            btnLogin.Click += BtnLogin_Click;
            pnlCard.Controls.Add(btnLogin);
            y += 65;

            // Register Button
            btnRegister = new Button
            {
                Text = "¿No tienes cuenta? Regístrate gratis",
                Location = new Point(padding, y),
                Width = contentWidth,
                Height = 35,
                BackColor = Color.Transparent,
                ForeColor = colorTextSec,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Underline), // Link style
                Cursor = Cursors.Hand
            };
            btnRegister.FlatAppearance.BorderSize = 0;
            btnRegister.FlatAppearance.MouseDownBackColor = Color.Transparent;
            btnRegister.FlatAppearance.MouseOverBackColor = Color.Transparent;
            btnRegister.Click += BtnRegister_Click;
            pnlCard.Controls.Add(btnRegister);
            y += 40;

            // Status
            lblStatus = new Label
            {
                Text = "",
                Location = new Point(padding, y),
                AutoSize = false,
                Width = contentWidth,
                Height = 40,
                TextAlign = ContentAlignment.TopCenter,
                ForeColor = colorError,
                Font = new Font("Segoe UI", 9)
            };
            pnlCard.Controls.Add(lblStatus);

            this.Controls.Add(pnlCard);
            CenterCard();
            SetRoundedRegion(pnlCard, 25);
        }

        /// <summary>
        /// A client area of 600x700 gives (600 - 400) / 2 = 100 and (700 - 580) / 2 = 60. Nothing
        /// moves while pnlCard is null or the client area has no width or height.
        /// </summary>
        private void CenterCard()
        {
            if (pnlCard != null && this.ClientSize.Width > 0 && this.ClientSize.Height > 0)
            {
                pnlCard.Location = new Point(
                    (this.ClientSize.Width - pnlCard.Width) / 2,
                    (this.ClientSize.Height - pnlCard.Height) / 2
                );
            }
        }

        // --- Helpers UI ---
        private Label CreateLabel(string text, int x, int y)
        {
            // Captions are auto-sized, so only their top-left corner is fixed and their width
            // follows the text.
            return new Label
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = colorTextSec,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Returns a 40 px high panel that acts as the visible field: its 5 px padding insets the
        /// text box added later, and a 2 px accent strip docked to the bottom draws the underline.
        /// </summary>
        private Panel CreateInputContainer(int x, int y, int w)
        {
            var container = new Panel
            {
                Location = new Point(x, y),
                Size = new Size(w, 40),
                BackColor = colorInput,
                Padding = new Padding(5) // Esto empuja el TextBox hacia adentro
            };

            // Línea inferior de acento
            var line = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 2,
                BackColor = colorAccent
            };
            container.Controls.Add(line);

            return container;
        }

        /// <summary>
        /// The borderless text box fills whatever the container's padding leaves and shares its
        /// background colour, so only the container's shape and underline show.
        /// </summary>
        private TextBox CreateInternalTextBox()
        {
            return new TextBox
            {
                Dock = DockStyle.Fill, // Llena el contenedor con padding
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 12),
                BackColor = colorInput,
                ForeColor = Color.White
            };
        }

        // Esquinas redondeadas
        private void SetRoundedRegion(Control c, int radius)
        {
            // Zero-sized controls are skipped, since the path would enclose no area.
            if (c != null && c.Width > 0 && c.Height > 0)
            {
                // The Region takes its shape from the path when it is created, so the path can be
                // disposed right after.
                using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, c.Width, c.Height), radius))
                {
                    c.Region = new Region(path);
                }
            }
        }

        /// <summary>
        /// Traces the four corner arcs clockwise from the top-left, moving one diameter-sized
        /// square between corners, and lets CloseFigure join them with straight edges. For the
        /// card, radius 25 gives 50x50 squares at x = 0 or 400 - 50 = 350 and y = 0 or 580 - 50 =
        /// 530.
        /// </summary>
        private GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            Size size = new Size(diameter, diameter);
            Rectangle arc = new Rectangle(bounds.Location, size);
            GraphicsPath path = new GraphicsPath();

            // A zero radius would make zero-sized arc squares, so a plain rectangle is returned
            // instead.
            if (radius == 0)
            {
                path.AddRectangle(bounds);
                return path;
            }

            // GDI+ angles run clockwise from the positive x axis, so 180 to 270 is the top-left
            // quarter, followed by top-right at 270, bottom-right at 0 and bottom-left at 90.
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();

            return path;
        }

        /// <summary>
        /// Climbs from the executable's directory one parent at a time looking for an images
        /// folder; in the first one holding a match it prefers logo.png, then .jpg, .jpeg and
        /// .webp. If nothing is found the picture box stays empty.
        /// </summary>
        private void LoadLogo()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] extensions = { ".png", ".jpg", ".jpeg", ".webp" };
            string path = "";

            var current = new DirectoryInfo(baseDir);
            while(current != null) 
            {
                string checkDir = Path.Combine(current.FullName, "images");
                if(Directory.Exists(checkDir)) 
                {
                    foreach(var ext in extensions) 
                    {
                        string p = Path.Combine(checkDir, "logo" + ext);
                        if (File.Exists(p)) { path = p; break; }
                    }
                }
                // The inner break only leaves the extension loop; this one stops the climb once a
                // file has been found.
                if(!string.IsNullOrEmpty(path)) break;
                current = current.Parent;
                // The climb also ends at the root or when the parent's full path is shorter than
                // three characters.
                if (current == null || current.FullName.Length < 3) break;
            }

            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try {
                    // The picture box gets a copy of the image, which needs no open stream, so the
                    // file stays unlocked; the catch leaves the logo blank on an unreadable image.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    using (Image image = Image.FromStream(fs))
                        {
                            pbLogo.Image = new Bitmap(image);
                        }
                    }
                    catch { }
            }
        }

        /// <summary>
        /// Needs an address in the email box; otherwise it asks for one and focuses the box. After
        /// the user confirms, it awaits SupabaseManager.ResetPassword and then shows the same
        /// wording whatever the call returned.
        /// </summary>
        private async void LnkForgot_Click(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string email = txtEmail.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                lblStatus.ForeColor = Color.OrangeRed;
                lblStatus.Text = "Escribe tu email arriba para recuperar la clave.";
                txtEmail.Focus();
                return;
            }

            if (MessageBox.Show($"¿Enviar correo de recuperación a:\n{email}?", "Recuperar Contraseña", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                lblStatus.ForeColor = colorAccent;
                lblStatus.Text = "Enviando solicitud...";

                await SupabaseManager.ResetPassword(email);

                // Green marks success here and after registration in BtnRegister_Click.
                lblStatus.ForeColor = Color.FromArgb(34, 197, 94);
                lblStatus.Text = "Si el email existe, recibirás instrucciones.";

                MessageBox.Show(
                    "Si la cuenta existe, hemos enviado un enlace a tu correo para restablecer la contraseña.\n\n" +
                    "Revisa tu bandeja de Spam.",
                    "Correo Enviado",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// A valid file splits into exactly two parts, since Base64 text never contains '|'. Any
        /// other count leaves the form untouched, and decoding errors are swallowed by the catch.
        /// </summary>
        private void LoadCredentials()
        {
            if (File.Exists(configPath))
            {
                try
                {
                    string[] data = File.ReadAllText(configPath).Split('|');
                    if (data.Length == 2)
                    {
                        txtEmail.Text = ReadStoredValue(data[0]);
                        txtPassword.Text = ReadStoredValue(data[1]);
                        chkRemember.Checked = true;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Decodes Base64, then tries to unprotect with the current user's DPAPI key; if that
        /// throws, the decoded bytes are read as UTF-8 text directly. Invalid Base64 throws before
        /// the try and reaches the caller's catch.
        /// </summary>
        private static string ReadStoredValue(string encoded)
        {
            byte[] bytes = Convert.FromBase64String(encoded);
            try
            {
                bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // Older files hold the value without DPAPI protection.
            }
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Inverse of ReadStoredValue: UTF-8 bytes, DPAPI protection bound to the current Windows
        /// user, then Base64 so the result is text free of '|'.
        /// </summary>
        private static string ProtectValue(string value)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Called only after a successful sign-in. With Recordarme checked it overwrites the file
        /// with both protected values; unchecked, it deletes any existing file so an earlier
        /// remembered sign-in is dropped. Failures are swallowed so sign-in still completes.
        /// </summary>
        private void SaveCredentials(string email, string password)
        {
            try
            {
                if (chkRemember.Checked)
                {
                    string eBase64 = ProtectValue(email);
                    string pBase64 = ProtectValue(password);
                    File.WriteAllText(configPath, eBase64 + "|" + pBase64);
                }
                else if (File.Exists(configPath))
                {
                    File.Delete(configPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Success needs both a true result from SignIn and IsLoggedIn(); only then are credentials
        /// saved and the form closed with OK.
        /// </summary>
        private async void BtnLogin_Click(object sender, EventArgs e)
        {
            var email = txtEmail.Text.Trim();
            var password = txtPassword.Text.Trim();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                lblStatus.Text = "Introduce tu email y contraseña.";
                return;
            }

            // Both buttons stay disabled while SignIn is awaited, so a second click cannot start
            // another attempt or open registration mid-request.
            btnLogin.Enabled = false;
            btnRegister.Enabled = false;
            lblStatus.ForeColor = colorAccent;
            lblStatus.Text = "Conectando...";

            try
            {
                var result = await SupabaseManager.SignIn(email, password);

                if (result && SupabaseManager.IsLoggedIn())
                {
                    SaveCredentials(email, password);
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    lblStatus.ForeColor = colorError;
                    lblStatus.Text = "Credenciales incorrectas.";
                }
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = colorError;

                // An exception whose message contains "Invalid login" is reported as wrong
                // credentials; any other as a connection error.
                if (ex.Message.Contains("Invalid login"))
                    lblStatus.Text = "Usuario o contraseña incorrectos.";
                else
                    lblStatus.Text = "Error de conexión.";
            }
            finally
            {
                btnLogin.Enabled = true;
                btnRegister.Enabled = true;
                // After a failure the colour is colorError, so the message stays; only the success
                // path, where the form is already closing, still has the accent colour and is
                // cleared.
                if (lblStatus.ForeColor == colorAccent) lblStatus.Text = "";
            }
        }

        /// <summary>
        /// Opens RegisterForm modally and disposes it afterwards; on OK it copies RegisteredEmail
        /// into the email box and clears the password for the user to type.
        /// </summary>
        private void BtnRegister_Click(object sender, EventArgs e)
        {
            using (var regForm = new RegisterForm())
            {
                if (regForm.ShowDialog() == DialogResult.OK)
                {
                    txtEmail.Text = regForm.RegisteredEmail;
                    txtPassword.Text = "";
                    txtPassword.Focus();
                    lblStatus.ForeColor = Color.FromArgb(34, 197, 94);
                    lblStatus.Text = "Cuenta creada. Inicia sesión.";
                }
            }
        }

        // --- Custom Rounded Button Class ---
        public class RoundedButton : Button
        {
             /// <summary>
             /// Flat style with a zero border leaves only the filled background, which the region
             /// then clips to rounded corners.
             /// </summary>
             public RoundedButton()
            {
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                Cursor = Cursors.Hand;
                this.SizeChanged += (s, e) => UpdateRegion(); // Update on internal resize
            }

            /// <summary>
            /// Uses fixed 20x20 arc squares, a 10 px corner radius at any size; for the 340x50
            /// sign-in button the right arcs start at x = 340 - 21 = 319 and the bottom arcs at y =
            /// 50 - 21 = 29.
            /// </summary>
            private void UpdateRegion()
            {
                if (Width == 0 || Height == 0) return;
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddArc(0, 0, 20, 20, 180, 90);
                    path.AddArc(Width - 21, 0, 20, 20, 270, 90);
                    path.AddArc(Width - 21, Height - 21, 20, 20, 0, 90);
                    path.AddArc(0, Height - 21, 20, 20, 90, 90);
                    path.CloseFigure();
                    Region = new Region(path);
                }
            }
            
            protected override void OnPaint(PaintEventArgs pevent)
            {
                base.OnPaint(pevent);
                // Force update if region missing
                if(Region == null) UpdateRegion();
            }
        }
    }
}
