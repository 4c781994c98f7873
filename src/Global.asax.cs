using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace ProyectoCarga
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            // The controllers redirect to {controller}/index: this names the action Index, as its view is named.
            RouteTable.Routes.MapRoute("Lista", "{controller}/index", new { action = "Index" });
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
        }
    }
}
