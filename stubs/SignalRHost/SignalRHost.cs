// Stand-in for Microsoft.Owin.Host.SystemWeb + Microsoft.AspNet.SignalR.SystemWeb (app.MapSignalR()), not served on NuGet here:
// a System.Web handler for signalr/* that runs SignalR's HubDispatcher on an OWIN environment built from HttpContext,
// and SignalRHostStartup.Start(), which does at application start what MapSignalR does for the hub host.
// The handler reads the session (read-only, so a held poll locks nothing) and hands the request's HttpContextBase on
// under "System.Web.HttpContextBase", where IRequest.GetHttpContext() finds it: hubs see who is signed in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hosting;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
    public static class RequestExtensions
    {
        public static HttpContextBase GetHttpContext(this IRequest request) =>
            request.Environment.TryGetValue("System.Web.HttpContextBase", out object context) ? (HttpContextBase)context : null;
    }
}

namespace SignalRHost
{
    public static class SignalRHostStartup
    {
        public static void Start()
        {
            var resolver = GlobalHost.DependencyResolver;
            var protectedData = new DefaultProtectedData();
            resolver.Register(typeof(IProtectedData), () => protectedData);
            var appStopping = new CancellationTokenSource();
            AppDomain.CurrentDomain.DomainUnload += (s, e) => appStopping.Cancel();
            // The instance name is a new GUID on each start, where MapSignalR passes the host's
            // app name, and the shutdown token fires on AppDomain unload rather than on the host's
            // app-disposing signal.
            resolver.InitializeHost(Guid.NewGuid().ToString(), appStopping.Token);
        }
    }

    /// <summary>
    /// Under the Katana host, hub requests get no session state at all; the read-only session here
    /// is an addition, so session reads inside hubs depend on this handler.
    /// </summary>
    public class SignalRHandler : HttpTaskAsyncHandler, IReadOnlySessionState
    {
        private static readonly HubConfiguration Config = new HubConfiguration();

        public override async Task ProcessRequestAsync(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            var headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in request.Headers)
                headers[name] = request.Headers.GetValues(name);
            string pathBase = request.ApplicationPath.TrimEnd('/');
            int query = request.RawUrl.IndexOf('?');
            var callCancelled = new CancellationTokenSource();
            // Only these keys are set; Katana's System.Web host also fills others, such as
            // server.LocalIpAddress, server.LocalPort and server.IsLocal, which are absent here.
            var env = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["owin.Version"] = "1.0",
                ["owin.RequestMethod"] = request.HttpMethod,
                ["owin.RequestScheme"] = request.Url.Scheme,
                ["owin.RequestPathBase"] = pathBase,
                ["owin.RequestPath"] = request.Path.Substring(pathBase.Length),
                ["owin.RequestQueryString"] = query < 0 ? "" : request.RawUrl.Substring(query + 1),
                ["owin.RequestProtocol"] = request.ServerVariables["SERVER_PROTOCOL"] ?? "HTTP/1.1",
                ["owin.RequestHeaders"] = headers,
                ["owin.RequestBody"] = request.InputStream,
                ["owin.ResponseStatusCode"] = 200,
                ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                ["owin.CallCancelled"] = callCancelled.Token,
                ["server.User"] = context.User,
                ["server.RemoteIpAddress"] = request.UserHostAddress,
                ["server.DisableResponseBuffering"] = new Action(() => response.BufferOutput = false),
                ["System.Web.HttpContextBase"] = new HttpContextWrapper(context),
            };
            var body = new ResponseBody(response, env);
            env["owin.ResponseBody"] = body;
            // Mono's HttpResponse has no ClientDisconnectedToken: poll for a gone client instead.
            using (new Timer(_ => { try { if (!response.IsClientConnected) callCancelled.Cancel(); } catch { } }, null, 5000, 5000))
            {
                var dispatcher = new HubDispatcher(Config);
                dispatcher.Initialize(Config.Resolver);
                await dispatcher.ProcessRequest(env);
            }
            body.Start();
        }

        // owin.ResponseBody: sends the OWIN status and headers to HttpResponse before the first byte, then writes through.
        private class ResponseBody : Stream
        {
            private readonly HttpResponse response;
            private readonly IDictionary<string, object> env;
            private bool started;

            public ResponseBody(HttpResponse response, IDictionary<string, object> env)
            {
                this.response = response;
                this.env = env;
            }

            public void Start()
            {
                if (started) return;
                started = true;
                response.StatusCode = (int)env["owin.ResponseStatusCode"];
                if (env.TryGetValue("owin.ResponseReasonPhrase", out object reason) && reason != null)
                    response.StatusDescription = (string)reason;
                foreach (var header in (IDictionary<string, string[]>)env["owin.ResponseHeaders"])
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        response.ContentType = header.Value[0];
                    else if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        foreach (var value in header.Value)
                            response.AppendHeader(header.Key, value);
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Start();
                response.OutputStream.Write(buffer, offset, count);
            }

            public override void Flush()
            {
                Start();
                response.Flush();
            }

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                Write(buffer, offset, count);
                return Task.CompletedTask;
            }

            public override Task FlushAsync(CancellationToken cancellationToken)
            {
                Flush();
                return Task.CompletedTask;
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
