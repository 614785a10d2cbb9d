/*
 * Configures Web API: attribute routes first, then the ResponseEndFilter for every action, then
 * the route api/{controller}/{action}/{id}, in which id may be left out.
 */
using System.Web.Http;

namespace PriraLia
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
            config.Filters.Add(new ResponseEndFilter());

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
