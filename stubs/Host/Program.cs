// Stands in for the Android phone running One: starts the app through the host's platform code, then reads one
// touch command a line from stdin and prints the screen after each.
using System;

namespace One.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            HostPlatform host;
            try
            {
                // "--push-chat <id>": opened by tapping a push notification of that chat, as MainActivity's intent says.
                int push = Array.IndexOf(args, "--push-chat");
                host = HostPlatform.Start(push >= 0 && push + 1 < args.Length ? long.Parse(args[push + 1]) : 0);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The app did not start: " + ex);
                return 1;
            }
            using (host)
            {
                Screen screen = host.Screen;
                host.WaitIdle();
                Console.Write(screen.Render());
                string line;
                while (!host.QuitRequested && (line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    if (Console.IsInputRedirected)
                    {
                        Console.WriteLine("> " + line);
                    }
                    if (line == "quit")
                    {
                        break;
                    }
                    string result = screen.Execute(line);
                    if (result.Length > 0)
                    {
                        Console.WriteLine(result);
                    }
                    host.WaitIdle();
                    Console.Write(screen.Render());
                }
            }
            return 0;
        }
    }
}
