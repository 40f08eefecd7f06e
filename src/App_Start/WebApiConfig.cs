using System.Web.Http;

namespace WinCaApiEE
{
    /// <summary>
    /// Web API configuration: the controller's attribute routes.
    /// </summary>
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
        }
    }
}
