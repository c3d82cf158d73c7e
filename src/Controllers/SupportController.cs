/*
 * Serves the support index page by rendering the view that matches the action name.
 */
namespace PicApp1.Controllers
{
    using System;
    using System.Web;
    using System.Web.Mvc;

    public class SupportController : Controller
    {

        public ActionResult Index()
        {
            return View();
        }

    }
}
