// Starts the server stand-ins (portal web API, user-activity hub, multiplayer, xAPI LRS, voice
// signalling) on one loopback address, in this process. Tests call Host.Start with
// "http://127.0.0.1:0" for a free port and read the bound address from Url.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Servers
{
    public sealed class Host : IDisposable
    {
        readonly WebApplication _app;

        Host(WebApplication app, Data data)
        {
            _app = app;
            Data = data;
        }

        /// <summary>The bound address, e.g. http://127.0.0.1:5123.</summary>
        public string Url => _app.Urls.First().TrimEnd('/');

        /// <summary>What the program takes as its API URL (server select, the API URL option).</summary>
        public string ApiUrl => Url + Portal.ApiPath;

        /// <summary>The LRS endpoint for the program's LRS settings.</summary>
        public string LrsUrl => Url + Lrs.Path;

        public Data Data { get; }

        /// <summary>The mail sent to an address (confirmation codes, password resets).</summary>
        public IReadOnlyList<string> MailTo(string address)
        {
            return Data.Mail.TryGetValue(address.ToLowerInvariant(), out var mail) ? mail.ToList() : new List<string>();
        }

        public static Host Start(string url, string dataFolder)
        {
            return StartAsync(url, dataFolder, LogLevel.Warning).GetAwaiter().GetResult();
        }

        internal static async Task<Host> StartAsync(string urls, string dataFolder, LogLevel logLevel)
        {
            foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var host = new Uri(url.Trim()).Host.Trim('[', ']');
                if (host != "localhost" && !(IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address)))
                {
                    throw new ArgumentException($"The stand-in servers bind to loopback addresses only, not '{url}'.");
                }
            }

            var data = new Data(dataFolder);
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls(urls);
            builder.Logging.SetMinimumLevel(logLevel);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddSingleton(data);
            builder.Services.AddSignalR();

            var app = builder.Build();
            var multiplayer = new Multiplayer(data, app.Lifetime.ApplicationStopping);
            var xmpp = new Xmpp(data, app.Lifetime.ApplicationStopping);

            // Some calls join "/auth/..." to the API URL, which gives a doubled slash.
            app.Use((context, next) =>
            {
                var path = context.Request.Path.Value;
                if (path != null && path.Contains("//"))
                {
                    context.Request.Path = Regex.Replace(path, "/{2,}", "/");
                }
                return next(context);
            });
            app.UseRouting();
            app.UseWebSockets();
            app.Use(async (context, next) =>
            {
                if (context.WebSockets.IsWebSocketRequest && context.Request.Path == "/")
                {
                    await multiplayer.Accept(context);
                }
                else if (context.WebSockets.IsWebSocketRequest && context.Request.Path == Xmpp.Path)
                {
                    await xmpp.Accept(context);
                }
                else
                {
                    await next(context);
                }
            });
            Portal.Map(app, data);
            Lrs.Map(app, data);
            app.MapHub<UserActivityHub>(UserActivityHub.Path);

            await app.StartAsync();
            return new Host(app, data);
        }

        internal Task WaitForShutdownAsync()
        {
            return _app.WaitForShutdownAsync();
        }

        // Stopped off the caller's synchronization context: a test's player loop does not run while it waits.
        public void Dispose()
        {
            Task.Run(async () =>
            {
                await _app.StopAsync();
                await _app.DisposeAsync();
            }).GetAwaiter().GetResult();
        }
    }
}
