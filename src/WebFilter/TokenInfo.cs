using System;

namespace WebFilter
{
    // What an accepted unlock proof grants.
    public class TokenInfo
    {
        public int Code;            // the hours of the grant
        public uint Counter;        // the passkey's signature counter
        public string Label = "";   // the proof's nonce
        public string Note = "";    // the signed ports, "3389" or "80,3389"
        public DateTime IssuedAt;   // the proof's expiry (UTC)
    }
}
