/*
 * Runs the program's sign-in, registration, remember-me and password-recovery jobs against an
 * in-process AuthServer on a free loopback port, which the xUnit class fixture starts once and
 * stops after the class. Before every test the constructor points SUPABASE_URL at that server and
 * reinitializes the static SupabaseManager, so a test that switches servers does not carry that
 * over into the next. Forms are reached through reflection: Get reads private control fields by
 * name, and Invoke calls private click handlers. Until polls for the end of the asynchronous
 * handlers, and RunProgram runs Program.Main on a dedicated STA thread with a timer standing in
 * for the user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SupabaseAuth;
using Xunit;

// SupabaseManager is static and the program reads SUPABASE_URL, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoLix.Tests
{
    /// <summary>
    /// Each job of the program against the auth server stand-in, which the tests start themselves.
    /// </summary>
    public class JobTests : IClassFixture<JobTests.Server>
    {
        /// <summary>
        /// One instance serves every test of the class, so a single in-memory account store lasts
        /// the whole run and accounts made by one test remain for the next, which is why each test
        /// signs up a fresh address from NewEmail.
        /// </summary>
        public class Server : IDisposable
        {
            /// <summary>
            /// Collects everything the server logs, including each recovery request, so
            /// ForgotPassword can look for its address here.
            /// </summary>
            public readonly StringWriter Log = new StringWriter();
            public readonly string Url;
            private readonly AuthServer auth;

            public Server()
            {
                // Picks a port the system reports as free, instead of AuthServer's default 54321.
                int port = FreePort();
                Url = "http://127.0.0.1:" + port;
                auth = new AuthServer(port, Log);
                auth.Start();
            }

            public void Dispose()
            {
                auth.Stop();
            }
        }

        /// <summary>
        /// Covers non-public instance and static members, so Get, Invoke and the lookup of
        /// Program.Main all reach private members with this one flag set.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// The tests expect the program's remember-me file next to the test assembly, at this path.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth.config");
        private readonly Server server;

        // Mono's forms context posts to the thread that first used it, so the program runs on one
        // thread of its own that touches it before any form is built; forms built elsewhere get
        // no context, and their handlers' awaits resume on the thread pool.
        private static readonly BlockingCollection<Action> uiWork;

        /// <summary>
        /// Starts the single background thread that runs each queued Action in turn for the life of
        /// the test process; its first job sets AutoInstall to false, so forms built outside
        /// RunProgram install no context.
        /// </summary>
        static JobTests()
        {
            // The thread reads a local, since reading the static field would wait for this constructor.
            var queue = new BlockingCollection<Action>();
            uiWork = queue;
            var thread = new Thread(() =>
            {
                foreach (Action work in queue.GetConsumingEnumerable())
                {
                    work();
                }
            }) { IsBackground = true };
            // Windows Forms expects a single-threaded apartment on a thread that runs a message
            // loop.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            OnUiThread(() => WindowsFormsSynchronizationContext.AutoInstall = false);
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one and reconnects
        /// to the fixture's server; Wait is used because a constructor cannot await.
        /// </summary>
        public JobTests(Server server)
        {
            this.server = server;
            Connect(server.Url).Wait();
        }

        [Fact]
        public async Task Start_ReachesTheServerThenOpensTheSignInWindow()
        {
            // A port freed right after FreePort has no listener, so connecting to it must throw;
            // any exception type passes.
            await Assert.ThrowsAnyAsync<Exception>(() => Connect("http://127.0.0.1:" + FreePort()));

            await Connect(server.Url);
            using (var form = new LoginForm())
            {
                Assert.Equal("SelnoLix - Acceso", form.Text);
            }
        }

        [Fact]
        public async Task SignIn_GoodCredentialsOpenTheMainWindow()
        {
            string email = NewEmail();
            await SupabaseManager.SignUp(email, "secreto1");

            // On each tick, every window other than sign-in is closed; the sign-in window is
            // filled in and clicked only while its email box differs from the address, so after
            // the first click later ticks leave it alone while the request runs.
            List<string> seen = RunProgram(form =>
            {
                if (!(form is LoginForm))
                {
                    form.Close();
                }
                else if (Get<TextBox>(form, "txtEmail").Text != email)
                {
                    Get<TextBox>(form, "txtEmail").Text = email;
                    Get<TextBox>(form, "txtPassword").Text = "secreto1";
                    Get<CheckBox>(form, "chkRemember").Checked = false;
                    Get<Button>(form, "btnLogin").PerformClick();
                }
            });

            // Distinct collapses the title each open form adds on every tick, leaving the order in
            // which windows first appeared: sign-in, then main.
            Assert.Equal(new[] { "SelnoLix - Acceso", "SelnoLix" }, seen.Distinct());
        }

        [Fact]
        public void Cancel_ClosingTheSignInWindowEndsWithoutTheMainWindow()
        {
            // The sign-in window is closed on the first tick, and the single expected title shows
            // that Main returned without opening the main window.
            List<string> seen = RunProgram(form => form.Close());

            Assert.Equal(new[] { "SelnoLix - Acceso" }, seen.Distinct());
        }

        [Fact]
        public async Task SignIn_TellsEmptyFieldsWrongPasswordAndServerDown()
        {
            string email = NewEmail();
            await SupabaseManager.SignUp(email, "secreto1");

            Assert.Equal("Introduce tu email y contraseña.", await SignIn(email, ""));
            Assert.Equal("Usuario o contraseña incorrectos.", await SignIn(email, "otraclave"));

            // A second server is started only so that Connect succeeds, then stopped, so the
            // sign-in that follows meets a closed port and is expected to report a connection
            // error rather than wrong credentials.
            int port = FreePort();
            var down = new AuthServer(port, TextWriter.Null);
            down.Start();
            await Connect("http://127.0.0.1:" + port);
            down.Stop();
            Assert.Equal("Error de conexión.", await SignIn(email, "secreto1"));
        }

        [Fact]
        public async Task Register_CreatesAnAccountThatCanSignIn()
        {
            string email = NewEmail();

            Assert.True(await SupabaseManager.SignUp(email, "secreto1"));

            Assert.True(await SupabaseManager.SignIn(email, "secreto1"));
            Assert.True(SupabaseManager.IsLoggedIn());
        }

        [Fact]
        public void Register_ChecksFieldsInOrder()
        {
            using (var form = new RegisterForm())
            {
                // All checks reuse one form and read the status right after the handler, without
                // Until, so these messages are expected before any request; the pairs show the
                // order: empty field, then terms, then mismatch, then length.
                Assert.Equal("Todos los campos son obligatorios.", Register(form, "a@b.es", "secreto1", "", false));
                Assert.Equal("Debes aceptar los términos y condiciones.", Register(form, "a@b.es", "abc", "abd", false));
                Assert.Equal("Las contraseñas no coinciden.", Register(form, "a@b.es", "abc", "abd", true));
                // A password mismatch is expected to clear the confirmation box.
                Assert.Equal("", Get<TextBox>(form, "txtConfirmPassword").Text);
                Assert.Equal("La contraseña debe tener al menos 6 caracteres.", Register(form, "a@b.es", "abc", "abc", true));
            }
        }

        [Fact]
        public async Task Register_NamesTakenAndMalformedEmails()
        {
            string email = NewEmail();
            await SupabaseManager.SignUp(email, "secreto1");

            using (var form = new RegisterForm())
            {
                // The taken address and the address without '@' pass the local checks and reach
                // the server, whose 422 and 400 answers the form is expected to turn into these
                // messages once btnCreate is enabled again.
                Register(form, email, "secreto1", "secreto1", true);
                await Until(() => Get<Button>(form, "btnCreate").Enabled);
                Assert.Equal("Este email ya está registrado.", Get<Label>(form, "lblStatus").Text);

                Register(form, "sin-arroba.es", "secreto1", "secreto1", true);
                await Until(() => Get<Button>(form, "btnCreate").Enabled);
                Assert.Equal("El formato del email no es válido.", Get<Label>(form, "lblStatus").Text);
            }
        }

        [Fact]
        public async Task RememberMe_SavesLoadsAndDeletesAuthConfig()
        {
            string email = NewEmail();
            await SupabaseManager.SignUp(email, "secreto1");

            await SignIn(email, "secreto1", remember: true);
            // The saved file must have exactly two '|'-separated fields and must not show the
            // address in plain text.
            Assert.Equal(2, File.ReadAllText(ConfigPath).Split('|').Length);
            Assert.DoesNotContain(email, File.ReadAllText(ConfigPath));

            using (var form = new LoginForm())
            {
                Assert.Equal(email, Get<TextBox>(form, "txtEmail").Text);
                Assert.Equal("secreto1", Get<TextBox>(form, "txtPassword").Text);
                Assert.True(Get<CheckBox>(form, "chkRemember").Checked);
            }

            // Signing in again with remember-me off is expected to delete the file.
            await SignIn(email, "secreto1", remember: false);
            Assert.False(File.Exists(ConfigPath));
        }

        [Fact]
        public void LoadCredentials_IgnoresMalformedFilesAndReadsPlainBase64()
        {
            string plain = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("viejo@b.es"));
            var cases = new[] { ("solo-un-campo", ""), ("no-es-base64|@@", ""), (plain + "|" + plain, "viejo@b.es") };
            try
            {
                foreach (var (content, expected) in cases)
                {
                    File.WriteAllText(ConfigPath, content);
                    using (var form = new LoginForm())
                    {
                        Assert.Equal(expected, Get<TextBox>(form, "txtEmail").Text);
                        Assert.Equal(expected != "", Get<CheckBox>(form, "chkRemember").Checked);
                    }
                }
            }
            finally
            {
                // Removes the file even when an assertion fails, so later forms start without
                // saved credentials.
                File.Delete(ConfigPath);
            }
        }

        [Fact]
        public async Task ForgotPassword_AsksForTheEmailThenSendsTheRecovery()
        {
            using (var form = new LoginForm())
            {
                // With the email box cleared, the forgot-password handler is expected to ask for
                // an address instead of sending a request.
                Get<TextBox>(form, "txtEmail").Text = "";
                Invoke(form, "LnkForgot_Click");
                Assert.Equal("Escribe tu email arriba para recuperar la clave.", Get<Label>(form, "lblStatus").Text);
            }

            string email = NewEmail();
            Assert.True(await SupabaseManager.ResetPassword(email));
            Assert.Contains(email, server.Log.ToString());
        }

        // --- Helpers ---

        private static async Task Connect(string url)
        {
            Environment.SetEnvironmentVariable("SUPABASE_URL", url);
            // InitializeAsync is expected to pick up the URL set just before it, so these two
            // lines must stay in this order.
            await SupabaseManager.InitializeAsync();
        }

        /// <summary>
        /// Runs Program.Main on the forms' thread; a timer hands each open form to onTick until Main ends.
        /// </summary>
        private static List<string> RunProgram(Action<Form> onTick)
        {
            var seen = new List<string>();
            OnUiThread(() =>
            {
                // AutoInstall is on only while Main runs, so the program's forms post their awaits
                // back to this thread; afterwards it is turned off and the context cleared, so the
                // next queued job starts without one.
                WindowsFormsSynchronizationContext.AutoInstall = true;
                int ticks = 0;
                // A forms timer ticks on the message loop that Main runs, so onTick runs on the
                // forms' thread every 300 ms between the program's own events; 50 ticks give the
                // 15-second limit.
                using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
                {
                    timer.Tick += (s, e) =>
                    {
                        // After some 15 seconds every form is closed, so a broken job fails instead of hanging.
                        bool late = ++ticks > 50;
                        // OpenForms is copied first because closing a form inside the loop changes
                        // the collection.
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                        {
                            seen.Add(form.Text);
                            if (late)
                            {
                                form.Close();
                            }
                            else
                            {
                                onTick(form);
                            }
                        }
                    };
                    timer.Start();
                    // Main is private and found through reflection in LoginForm's assembly; Invoke
                    // returns only when Main ends, so the timer is disposed after the program is
                    // over.
                    typeof(LoginForm).Assembly.GetType("SelnoLix.Program").GetMethod("Main", Private).Invoke(null, null);
                }
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(null);
            });
            return seen;
        }

        /// <summary>
        /// Queues work onto the forms' thread and blocks the caller until it finishes; calling it
        /// from that thread itself would wait on its own queue forever.
        /// </summary>
        private static void OnUiThread(Action work)
        {
            var done = new TaskCompletionSource<bool>();
            uiWork.Add(() =>
            {
                try
                {
                    work();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            // GetResult rethrows the original exception, not an AggregateException, so assertions
            // inside work fail the test as usual.
            done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Builds its own LoginForm outside the forms' thread, waits for btnLogin to be enabled
        /// again as the sign that the handler has finished, and returns the status text.
        /// </summary>
        private static async Task<string> SignIn(string email, string password, bool remember = false)
        {
            using (var form = new LoginForm())
            {
                Get<TextBox>(form, "txtEmail").Text = email;
                Get<TextBox>(form, "txtPassword").Text = password;
                Get<CheckBox>(form, "chkRemember").Checked = remember;
                Invoke(form, "BtnLogin_Click");
                await Until(() => Get<Button>(form, "btnLogin").Enabled);
                return Get<Label>(form, "lblStatus").Text;
            }
        }

        private static string Register(RegisterForm form, string email, string password, string confirm, bool terms)
        {
            Get<TextBox>(form, "txtEmail").Text = email;
            Get<TextBox>(form, "txtPassword").Text = password;
            Get<TextBox>(form, "txtConfirmPassword").Text = confirm;
            Get<CheckBox>(form, "chkTerms").Checked = terms;
            Invoke(form, "BtnCreate_Click");
            return Get<Label>(form, "lblStatus").Text;
        }

        private static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, Private).GetValue(owner);
        }

        private static void Invoke(object owner, string handler)
        {
            // Handlers are called with both sender and EventArgs null, so a handler that reads
            // either would fail here.
            owner.GetType().GetMethod(handler, Private).Invoke(owner, new object[] { null, null });
        }

        private static async Task Until(Func<bool> done)
        {
            // Up to 200 polls of 50 ms, about 10 seconds, before giving up.
            for (int i = 0; i < 200 && !done(); i++)
            {
                await Task.Delay(50);
            }
            // The last check turns a timeout into a failed assertion instead of letting the test
            // read a half-finished form.
            Assert.True(done());
        }

        private static string NewEmail()
        {
            // A fresh Guid's 32 hex digits give each test an address that the shared server's
            // store does not hold yet.
            return Guid.NewGuid().ToString("N") + "@correo.es";
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port; the listener is stopped at once
            // so the caller can bind that port, or leave it unused as the test at 428 does.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
