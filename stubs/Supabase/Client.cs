// Stand-in for the Supabase C# client, which NuGet does not serve here. It holds only the members
// that src/SupabaseManager.cs calls, and does their work for real over HTTP against the Supabase
// Auth REST API (../shared/supabase-auth.md), so it talks to a Supabase project or to the
// stand-in auth server in stubs/SupabaseAuth alike.
using System.Net.Http;
using System.Threading.Tasks;

namespace Supabase
{
    public class SupabaseOptions
    {
        // Kept for the caller; the stand-in has no token refresh call, so this changes nothing.
        public bool AutoRefreshToken { get; set; }

        public bool AutoConnectRealtime { get; set; }
    }

    public class Client
    {
        private readonly SupabaseOptions options;

        public Gotrue.Client Auth { get; }

        public Client(string url, string key, SupabaseOptions options)
        {
            this.options = options;
            Auth = new Gotrue.Client(url, key);
        }

        public async Task InitializeAsync()
        {
            // Connecting reaches the server once, so an unreachable server fails here, at start.
            if (options.AutoConnectRealtime)
            {
                await Auth.Send(HttpMethod.Get, "health", null);
            }
        }
    }
}
