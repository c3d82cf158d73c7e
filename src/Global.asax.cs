using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Data.Entity.Core.Objects;
using PicApp1.Models;

namespace PicApp1
{
    // Note: For instructions on enabling IIS6 or IIS7 classic mode, 
    // visit http://go.microsoft.com/?LinkId=9394801

    public class MvcApplication : System.Web.HttpApplication
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
        
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // The namespace limits this route to PicApp1.Controllers, so same-named controllers in
            // the mobile area do not make it ambiguous.
            routes.MapRoute(
                "Default", // Route name
                "{controller}/{action}/{id}", // URL with parameters
                new { controller = "Home", action = "Index", id = UrlParameter.Optional }, // Parameter defaults
                new[] { "PicApp1.Controllers" }
            );

        }

        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            // Runs for every action, so the first request of a mobile session can be redirected
            // wherever it lands.
            GlobalFilters.Filters.Add(new MobileEnabledMvcApp.Helpers.RedirectMobileDevicesToMobileAreaAttribute(), 1);
            RegisterGlobalFilters(GlobalFilters.Filters);
            RegisterRoutes(RouteTable.Routes);
        }
    }
}

namespace MobileEnabledMvcApp.Helpers
{
    /// <summary>
    /// AuthorizeAttribute is used only for its hook. No identity is checked: returning false just
    /// makes HandleUnauthorizedRequest redirect.
    /// </summary>
    public class RedirectMobileDevicesToMobileAreaAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// This method contains the core logic to validate user.
        /// If the user request does not satisfy this criteria, the authorization fails.
        /// </summary>
        /// <param name="httpContext">HttpContextBase with information about the current request and response</param>
        /// <returns>bool</returns>
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            System.Diagnostics.Trace.TraceInformation(httpContext.Request.Browser.IsMobileDevice.ToString());

            //only consider redirecting at the start of a new session.
            if (!httpContext.Session.IsNewSession)
            {
                return true;
            }

            if (httpContext.Request.QueryString["forceDesktop"] == "true") //allow devices to indicate that they want to go to the desktop version.
                return true;

            if (!httpContext.Request.Browser.IsMobileDevice)
            {
                return true;
            }

            //don't redirect if they're already hitting mobile url's
            if (System.Text.RegularExpressions.Regex.IsMatch(httpContext.Request.Url.PathAndQuery, "/mobile($|/)"))
            {
                return true;
            }
            //don't redirect if they're already hitting mobile url's
            if (System.Text.RegularExpressions.Regex.IsMatch(httpContext.Request.Url.PathAndQuery, "/Mobile($|/)"))
            {
                return true;
            }
            //fail it, which will force the HandleUnauthorizedRequest to fire.
            return false;
        }

        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            //All "unauthorized" people are mobile right now. Send them to the mobile area
            RouteValueDictionary redirectUrl = GetRedirectionRouteValues(filterContext.RequestContext);
            filterContext.Result = new RedirectToRouteResult(redirectUrl);
        }

        protected virtual RouteValueDictionary GetRedirectionRouteValues(RequestContext requestContext)
        {
            var currentUrl = HttpContext.Current.Request.RawUrl;

            //IF AN EVENT ID IS GIVEN, SEND THEM TO THAT EVENT'S MOBILE GALLERY;
            //OTHERWISE WE REDIRECT TO MOBILE DOWNLOADER
            if (HttpContext.Current.Request.QueryString["eventid"] != null) //user appended an eventID onto the end of the url.
            {
                return new RouteValueDictionary(new { area = "mobile", controller = "Gallery", action = "Index", id = HttpContext.Current.Request.QueryString["eventid"] });
            }
            
            return new RouteValueDictionary(new { area = "mobile", controller = "Share", action = "Download" });
        }
    }

}
