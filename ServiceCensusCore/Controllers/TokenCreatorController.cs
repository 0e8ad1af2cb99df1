namespace ServiceCensusCore.Controllers
{
    using System.Web.Mvc;
    // Token creator - receives the state and creates a token
    public class TokenCreatorController : Controller
    {
        public string Index()
        {
            // The string built by Token.Get from this request is returned as the raw response
            // body.
            return Token.Get(this.Request);
        }
    }
}
