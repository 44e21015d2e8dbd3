/*
 * Holds one access token with its local expiry time, the Uid it was requested with, and a Sid that
 * SetSid fills in once the user lookup returns it.
 */
using System;

namespace Service.Ezdrp
{
    public class EzdrpToken(string accessToken, DateTime expire, string uid = "")
    {
        public string AccessToken { get; } = accessToken;
        public DateTime TokenExpires { get; } = expire;
        public string Uid { get; } = uid;

        public string Sid { get; private set; } = "";

        public bool HasExpired() {
            return DateTime.Now >= TokenExpires;
        }

        public void SetSid(string sid) {
            Sid = sid;
        }
    }
}
