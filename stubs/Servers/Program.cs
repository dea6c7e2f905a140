// The stand-in servers as a console program:
//   dotnet run --project stubs/Servers -- --urls http://127.0.0.1:PORT [--data FOLDER]
// The data folder defaults to the data/ copied beside the program.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Servers
{
    static class Program
    {
        static async Task<int> Main(string[] args)
        {
            string urls = null;
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--urls")
                {
                    urls = args[++i];
                }
                else if (args[i] == "--data")
                {
                    data = args[++i];
                }
            }
            if (urls == null)
            {
                Console.Error.WriteLine("Usage: Servers --urls http://127.0.0.1:PORT [--data FOLDER]");
                return 2;
            }
            Host started;
            try
            {
                started = await Host.StartAsync(urls, data, LogLevel.Information);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
            using var host = started;
            Console.WriteLine($"Portal API {host.ApiUrl}, hub {host.Url}{UserActivityHub.Path}, multiplayer ws{host.Url.Substring(4)}/, "
                + $"LRS {host.LrsUrl}, voice ws{host.Url.Substring(4)}{Xmpp.Path}; data {Path.GetFullPath(data)}");
            await host.WaitForShutdownAsync();
            return 0;
        }
    }
}
