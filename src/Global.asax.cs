/*
 * Sets the global Serilog logger to write Debug and higher to the console, then registers the Web
 * API attribute routes.
 */
using System.Web;
using System.Web.Http;
using Serilog;

namespace WinCaApiEE
{
    /// <summary>
    /// The application that ASP.NET starts.
    /// </summary>
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
