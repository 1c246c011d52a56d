// Stand-in for the servers the app talks to: the command-line entry.
// dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace One.Server
{
    /// <summary>
    /// Takes --urls or --urls= (last wins, else STANDARD_URL), starts the host, blocks until
    /// shutdown.
    /// </summary>
    public static class Program
    {
        public const string STANDARD_URL = "http://127.0.0.1:5080";

        public static void Main(string[] args)
        {
            string url = STANDARD_URL;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--urls" && i + 1 < args.Length)
                {
                    url = args[++i];
                }
                else if (args[i].StartsWith("--urls=", StringComparison.Ordinal))
                {
                    url = args[i].Substring("--urls=".Length);
                }
            }

            WebApplication app = ServerHost.Start(url);
            Console.WriteLine("One server stand-in listening on " + string.Join(", ", app.Urls));
            app.WaitForShutdown();
        }
    }
}
