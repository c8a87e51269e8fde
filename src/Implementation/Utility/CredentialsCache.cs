using NationalInstruments.VeriStand.SystemStorage;
using System;

namespace NationalInstruments.VeriStand.ServerAPI.Implementation.Utility
{
    /// <summary>
    /// Static class to handle cached user credentials
    /// </summary>
    public static class CredentialsCache
    {
        /// <summary>
        /// There is one cache per process, shared by every caller. Caching credentials for one
        /// target replaces those of the previous target.
        /// </summary>
        private static String password;
        private static String username;

        /// <summary>
        /// Returns true if username and password are cached.
        /// </summary>
        /// <returns>True if both values are cached.</returns>
        public static bool IsSet()
        {
            // Both values must be non-null. Empty strings still count as set.
            if (username == null || password == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Sets credentials in the cache.
        /// </summary>
        /// <param name="uname">new username</param>
        /// <param name="pass">new password</param>
        public static void SetCredentials(String uname, String pass)
        {
            username = uname;
            password = pass;
        }

        /// <summary>
        /// Returns cached credential data.
        /// </summary>
        /// <param name="uname">cached username</param>
        /// <param name="pass">cached password</param>
        public static void GetCredentials(out String uname, out String pass)
        {
            uname = username;
            pass = password;
        }

        /// <summary>
        /// Caches the username and password for a give connection.
        /// </summary>
        /// <param name="target">connection to cache credentials for</param>
        public static void CacheCredentialsForTarget(BaseNodeType target)
        {
            string uname = string.Empty;
            string pass = string.Empty;
            // Because of the short-circuit, the password is read only when a username property was
            // found.
            if (target.GetStringProperty("Username", out uname) &&
                target.GetStringProperty("Password", out pass))
            {
                CredentialsCache.SetCredentials(uname, pass);
            }
            else
            {
                // If either property is missing, the cache is emptied, so credentials from an
                // earlier target are not reused for this one.
                CredentialsCache.SetCredentials(null, null);
            }
        }

        /// <summary>
        /// Clears the credentials cache.
        /// </summary>
        public static void ClearCache()
        {
            username = null;
            password = null;
        }
    }
}
