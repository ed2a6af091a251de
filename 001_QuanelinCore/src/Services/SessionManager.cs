/*
 * Keeps one shared session for the process. Sign-in code stores an AuthDto with SetAuth, and other
 * code reads it with GetAuth or checks IsAuthenticated, all under one lock.
 */
using Quanelin.Core.Models;

namespace Quanelin.Core.Services
{
    /// <summary>
    /// Process-wide holder of the current session; read from background threads, so access is
    /// locked.
    /// </summary>
    public sealed class SessionManager
    {
        private readonly object _sync = new object();
        private AuthDto _auth;

        public static SessionManager Instance { get; } = new SessionManager();

        private SessionManager()
        {
        }

        public bool IsAuthenticated
        {
            get
            {
                lock (_sync)
                {
                    // A session whose IdToken is blank counts as signed out, even though GetAuth
                    // still returns it.
                    return _auth != null && !string.IsNullOrWhiteSpace(_auth.IdToken);
                }
            }
        }

        public void SetAuth(AuthDto auth)
        {
            lock (_sync)
            {
                _auth = auth;
            }
        }

        public AuthDto GetAuth()
        {
            lock (_sync)
            {
                return _auth;
            }
        }
    }
}
