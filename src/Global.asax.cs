/*
 * Runs once at application start, registering MVC areas and the Web API configuration on the
 * global configuration.
 */
using System.Web.Http;
using System.Web.Mvc;

namespace JalneNia.DataInterfaceServer
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
