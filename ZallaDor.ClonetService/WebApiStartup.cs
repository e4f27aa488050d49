/*
 * OWIN startup that builds the Web API configuration. It maps three routes, all to
 * ClonetController, adds the cross-origin header filter globally, and attaches the result to the
 * app pipeline. Routes are tried in the order they are registered.
 */
using Owin;
using System.Web.Http;
using ZallaDor.ClonetService.WebApi;

namespace ZallaDor.ClonetService
{
    public class WebApiStartup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            //nastavení routování pro webové API operace;  
            HttpConfiguration config = new HttpConfiguration();

            // The exact path "ClonetConsole" serves the Index page.
            config.Routes.MapHttpRoute(
                name: "ClonetConsole",
                routeTemplate: "ClonetConsole",
                defaults: new { action = "Index", controller = "Clonet" }
            );

            // The catch-all parameter takes the rest of the URL, slashes included. For example,
            // "res/css/site.css" gives resourcePath "css/site.css".
            config.Routes.MapHttpRoute(
                name: "Resources",
                routeTemplate: "res/{*resourcePath}",
                defaults: new { action = "Resources", controller = "Clonet" }
            );

            // The action name comes from the URL, for example "api/GetSettings"; id is optional.
            config.Routes.MapHttpRoute(
                name: "default",
                routeTemplate: "api/{action}/{id}",
                defaults: new { id = RouteParameter.Optional, action = RouteParameter.Optional, controller = "Clonet" }
            );

            // Registered globally, so every action response gets the header.
            config.Filters.Add(new AllowCrossSiteJsonAttribute());

            // Adds the configured Web API as middleware in the OWIN pipeline.
            appBuilder.UseWebApi(config);
        }
    }
}
