using System.Text;

namespace WebFilter
{
    // The unlock details the phone signed, with its WebAuthn assertion, as the relayer passes
    // them on; every value is the text the phone sent (base64url for the binary parts).
    public class UnlockProof
    {
        public string Version = "";
        public string DeviceId = "";
        public string Computer = "";
        public string IpAddress = "";
        public string Ports = "";
        public string Hours = "";
        public string Expires = "";               // yyyy-MM-ddTHH:mm:ssZ
        public string Nonce = "";                 // 16 random bytes
        public string ClientDataJson = "";
        public string AuthenticatorData = "";
        public string Signature = "";

        // The text whose SHA-256 is the WebAuthn challenge: one "name=value" line per unlock
        // detail, in this order, joined by "\n".
        public string BuildSignedMessage()
        {
            StringBuilder text = new StringBuilder();
            text.Append("quametix-unlock v=").Append(Version ?? "");
            text.Append("\ndevice=").Append(DeviceId ?? "");
            text.Append("\ncomputer=").Append(Computer ?? "");
            text.Append("\nip=").Append(IpAddress ?? "");
            text.Append("\nports=").Append(Ports ?? "");
            text.Append("\nhours=").Append(Hours ?? "");
            text.Append("\nexpires=").Append(Expires ?? "");
            text.Append("\nnonce=").Append(Nonce ?? "");
            return text.ToString();
        }
    }
}
