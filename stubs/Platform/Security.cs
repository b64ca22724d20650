// Stand-in for the host platform's identity registry (Unibase.Security.Principal).
using System.Collections.Concurrent;
using Unibase.Platform.Data;

namespace Unibase.Security.Principal
{
    public static class IdentityRegistry
    {
        public static ConcurrentDictionary<string, AppIdentity> Sessions { get; } = new ConcurrentDictionary<string, AppIdentity>();
        public static void AddIdentitySession(string sessionId, AppIdentity identity) => Sessions[sessionId] = identity;
    }
}
