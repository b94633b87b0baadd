/*
 * Holds one shared Supabase client for the program and wraps its auth calls. InitializeAsync must
 * complete before SignUp, SignIn or ResetPassword run, since they use Client directly. SignUp and
 * SignIn pass any exception on to the caller, while ResetPassword turns any failure into false.
 */
using System;
using System.Threading.Tasks;
using Supabase;
using Supabase.Gotrue;
using Supabase.Realtime;

namespace SelnoLix
{
    public static class SupabaseManager
    {
        private const string SUPABASE_URL = "https://YOUR_PROJECT_REF.supabase.co";
        private const string SUPABASE_KEY = "YOUR_SUPABASE_ANON_KEY";

        public static Supabase.Client Client { get; private set; }

        public static async Task InitializeAsync()
        {
            // Token auto-refresh and the realtime connection are both enabled before the client
            // initializes.
            var options = new SupabaseOptions
            {
                AutoRefreshToken = true,
                AutoConnectRealtime = true
            };

            // The SUPABASE_URL environment variable, when set, points the program at another server.
            Client = new Supabase.Client(Environment.GetEnvironmentVariable("SUPABASE_URL") ?? SUPABASE_URL, SUPABASE_KEY, options);
            await Client.InitializeAsync();
        }

        public static async Task<bool> SignUp(string email, string password)
        {
            try
            {
                var auth = await Client.Auth.SignUp(email, password);
                // True whenever the auth call returns any result, so failures reach callers as
                // exceptions.
                return auth != null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static async Task<bool> SignIn(string email, string password)
        {
            try
            {
                var session = await Client.Auth.SignIn(email, password);
                // A session that has no user also counts as a failed sign-in.
                return session != null && session.User != null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static async Task<bool> ResetPassword(string email)
        {
            try
            {
                await Client.Auth.ResetPasswordForEmail(email);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsLoggedIn()
        {
            // Null-conditional access yields false instead of throwing when InitializeAsync has
            // not run.
            return Client?.Auth?.CurrentSession != null;
        }
    }
}
