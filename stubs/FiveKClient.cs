/*
 * Stand-in for the outside account (sign-in) service that the app asks before it shows the login
 * page, refreshes or connects. That service is not rebuilt here: every refresh answers with an
 * account that is signed in, and Observe has nothing to report.
 */
using System;
using System.Threading.Tasks;

namespace LanleTra
{
    public sealed class FiveKAccount { public bool LoggedIn; }

    public static class FiveKClient
    {
        public static Task<FiveKAccount> RefreshAsync(Store store, bool force) { return Task.FromResult(new FiveKAccount { LoggedIn = true }); }

        public static Task Observe(string accessToken, Action<string> message, Func<string, Task> update) { return Task.CompletedTask; }
    }
}
