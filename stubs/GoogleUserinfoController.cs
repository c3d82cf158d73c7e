// Stand-in for Google's userinfo sign-in endpoint (oauth2/v1/userinfo), served by the site itself at
// GoogleUserinfo/Index: it answers the userinfo JSON of a user derived from the access token, one user a token.

namespace Stubs.Controllers
{
    using System.Globalization;
    using System.Web.Mvc;

    public class GoogleUserinfoController : Controller
    {
        public ActionResult Index(string access_token)
        {
            var user = (access_token ?? "").ToLowerInvariant();
            uint number = 17;
            foreach (var c in user)
            {
                number = number * 31 + c;
            }
            var given = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(user);
            return Json(new
            {
                id = "10" + number,
                email = user + "@gmail.example",
                verified_email = true,
                name = given + " Tester",
                given_name = given,
                family_name = "Tester",
                link = "https://plus.google.example/10" + number,
                picture = "https://lh3.google.example/photo.jpg",
                gender = "other",
                locale = "en"
            }, JsonRequestBehavior.AllowGet);
        }
    }
}
