// Stand-in for the Supabase Auth service, which can't be reached here: a small HTTP server on
// 127.0.0.1 that answers the four calls of ../shared/supabase-auth.md (sign-up, sign-in with a
// password, password recovery, health) from the accounts it keeps in memory while it runs.
// It sends no mail: a recovery request is written to its console instead.
// Start: mono SupabaseAuth.exe [port]   (port 54321 by default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SupabaseAuth
{
    public class AuthServer
    {
        private static readonly Regex EmailFormat = new Regex(@"^[^@\s]+@[^@\s]+$");

        private readonly HttpListener listener = new HttpListener();
        // Requests are answered one at a time, so the accounts need no lock.
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly TextWriter log;

        private class Account
        {
            public string Id;
            public string Email;
            public string Password;
            public DateTime CreatedAt;
        }

        public AuthServer(int port, TextWriter log)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.log = log;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 54321;
            new AuthServer(port, Console.Out).Start();
            Console.WriteLine("Supabase Auth stand-in on http://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return; // Stop() closed the listener.
                    }
                    try
                    {
                        Answer(context);
                    }
                    catch (Exception ex)
                    {
                        // A bad request or a client gone mid-answer costs that request alone.
                        log.WriteLine(ex.Message);
                        context.Response.Abort();
                    }
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            JObject body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                body = text.Length > 0 ? JObject.Parse(text) : new JObject();
            }
            string email = (string)body["email"] ?? "";
            string password = (string)body["password"] ?? "";

            int status = 200;
            JObject reply;
            // Routes on the exact method and path-with-query text and never reads the apikey or
            // Authorization headers, so a request with any key, or none, is answered; extra query
            // parameters on the token call fall to 404.
            switch (context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery)
            {
                case "POST /auth/v1/signup":
                    if (!EmailFormat.IsMatch(email))
                    {
                        status = 400;
                        reply = Error(status, "validation_failed", "Unable to validate email address: invalid format");
                    }
                    else if (accounts.ContainsKey(email))
                    {
                        status = 422;
                        reply = Error(status, "user_already_exists", "User already registered");
                    }
                    else
                    {
                        // Any password, even an empty one, is stored as sent; the service by
                        // default rejects passwords shorter than six characters.
                        var account = new Account { Id = Guid.NewGuid().ToString(), Email = email, Password = password, CreatedAt = DateTime.UtcNow };
                        accounts[email] = account;
                        reply = UserJson(account);
                        reply["created_at"] = account.CreatedAt.ToString("o");
                    }
                    break;

                case "POST /auth/v1/token?grant_type=password":
                    if (accounts.TryGetValue(email, out Account known) && known.Password == password)
                    {
                        reply = new JObject
                        {
                            ["access_token"] = Guid.NewGuid().ToString("N"),
                            ["token_type"] = "bearer",
                            ["expires_in"] = 3600,
                            ["refresh_token"] = Guid.NewGuid().ToString("N"),
                            ["user"] = UserJson(known)
                        };
                    }
                    else
                    {
                        status = 400;
                        reply = Error(status, "invalid_credentials", "Invalid login credentials");
                    }
                    break;

                case "POST /auth/v1/recover":
                    // Answered alike whether or not the account exists, as the service does.
                    log.WriteLine("Recovery mail requested for " + email);
                    reply = new JObject();
                    break;

                case "GET /auth/v1/health":
                    reply = new JObject { ["name"] = "GoTrue", ["description"] = "Supabase Auth stand-in" };
                    break;

                default:
                    status = 404;
                    reply = Error(status, "not_found", "Not found");
                    break;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static JObject UserJson(Account account)
        {
            return new JObject { ["id"] = account.Id, ["email"] = account.Email };
        }

        private static JObject Error(int code, string errorCode, string message)
        {
            return new JObject { ["code"] = code, ["error_code"] = errorCode, ["msg"] = message };
        }
    }
}
