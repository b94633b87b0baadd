// Part of the Supabase client stand-in (see Client.cs). src/SupabaseManager.cs imports
// Supabase.Realtime but uses none of it; this empty type only makes the namespace exist.
namespace Supabase.Realtime
{
    internal static class Namespace
    {
    }
}
