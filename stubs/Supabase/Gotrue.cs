// Part of the Supabase client stand-in (see Client.cs): the auth calls of src/SupabaseManager.cs.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Supabase.Gotrue
{
    public class User
    {
        public string Id { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// The real client's Session also carries the access and refresh tokens and their expiry; here
    /// it holds only the user, so SignIn drops the token fields of the reply.
    /// </summary>
    public class Session
    {
        public User User { get; set; }
    }

    public class Client
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly string url;
        private readonly string key;

        public Session CurrentSession { get; private set; }

        internal Client(string url, string key)
        {
            this.url = url.TrimEnd('/') + "/auth/v1/";
            this.key = key;
        }

        public async Task<Session> SignUp(string email, string password)
        {
            // The service answers a sign-up with the new user alone; the session comes at sign-in.
            JObject user = await Send(HttpMethod.Post, "signup", new JObject { ["email"] = email, ["password"] = password });
            return new Session { User = user.ToObject<User>() };
        }

        public async Task<Session> SignIn(string email, string password)
        {
            JObject reply = await Send(HttpMethod.Post, "token?grant_type=password", new JObject { ["email"] = email, ["password"] = password });
            CurrentSession = new Session { User = reply["user"]?.ToObject<User>() };
            return CurrentSession;
        }

        public async Task<bool> ResetPasswordForEmail(string email)
        {
            await Send(HttpMethod.Post, "recover", new JObject { ["email"] = email });
            return true;
        }

        /// <summary>
        /// Sends one request and returns the JSON answer; a failure status throws with the
        /// server's "msg" text as the exception's Message.
        /// </summary>
        internal async Task<JObject> Send(HttpMethod method, string path, JObject body)
        {
            var request = new HttpRequestMessage(method, url + path);
            request.Headers.Add("apikey", key);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            }

            using (HttpResponseMessage response = await http.SendAsync(request))
            {
                JObject reply = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode)
                {
                    // Throws a plain Exception, where the real client throws its GotrueException.
                    throw new Exception((string)reply["msg"] ?? response.ReasonPhrase);
                }
                return reply;
            }
        }
    }
}
