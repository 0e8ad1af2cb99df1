using System.Linq;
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
            if (token != "" || state == "") return token;
            using (var sha = SHA1.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(state)).Select(b => b.ToString("x2")));
            }
        }
    }
}
