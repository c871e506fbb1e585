/*
 * Configures the application at start in a fixed order: MVC global filters, routes with Home/Index
 * as the default, script and style bundles, then SignalR with connections keyed by the session's
 * signed-in user, then Hangfire with an in-process job server and the jobs
 * HangfireJobs.RegisterJobs adds. The job server is disposed at application end.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using Hangfire;
using InstaVibe.Hubs;
using Microsoft.AspNet.SignalR;

namespace instavibe
{
    public class MvcApplication : HttpApplication
    {
        private static BackgroundJobServer hangfireServer;

        protected void Application_Start()
        {
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);

            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.IgnoreRoute("signalr/{*pathInfo}");
            RouteTable.Routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional });

            BundleConfig.RegisterBundles(BundleTable.Bundles);

            // SignalR: users are addressed by the user signed in on the connection's session
            GlobalHost.DependencyResolver.Register(typeof(IUserIdProvider), () => new SessionUserIdProvider());
            SignalRHost.SignalRHostStartup.Start();

            // Hangfire: in-memory storage, a server in this process, and the recurring jobs
            GlobalConfiguration.Configuration.UseInMemoryStorage();
            // Storage has to be configured before this line, because the server takes it from the
            // global configuration; with in-memory storage, queued and scheduled jobs are lost
            // whenever the process stops.
            hangfireServer = new BackgroundJobServer();
            HangfireJobs.RegisterJobs();
        }

        protected void Application_End()
        {
            hangfireServer?.Dispose();
        }
    }
}
