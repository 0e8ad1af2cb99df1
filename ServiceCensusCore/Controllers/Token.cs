using System.Security.Cryptography;
using System.Text;
using System.Web;
using MqUtilsNET;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// The user's token: the request's Token value, else one made from its state value (the state's SHA-1 in hex); "" with neither.
    /// </summary>
    public static class Token
    {
        public static string Get(HttpRequestBase request)
        {
            string token = request["Token"].IfNull();
            string state = request["state"].IfNull();
            // A non-empty Token always wins; with neither Token nor state, "" is returned.
            if (token != "" || state == "")
            {
                return token;
            }
            using (SHA1 sha = SHA1.Create())
            {
                string hex = "";
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(state)))
                {
                    // Two lowercase hex digits per byte, so the 20-byte SHA-1 hash gives a
                    // 40-character token.
                    hex += b.ToString("x2");
                }
                return hex;
            }
        }
    }
}
