/*
 * Serves a download page; its one action renders the view that MVC finds by the action's name.
 */
namespace PicApp1.Controllers
{
    using System.Web;
    using System.Web.Mvc;
    using PicUp.Controllers;

    public class ShareController : Controller
    {

        public ActionResult Download()
        {
            return View();
        }

    }
}
