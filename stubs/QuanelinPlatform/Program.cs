// Console start of the platform stand-in (see PlatformServer.cs): QuanelinPlatform.exe --port 8480
using System;
using System.IO;
using System.Threading;

namespace QuanelinPlatform
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8480;
            int index = Array.IndexOf(args, "--port");
            if (index >= 0 && index + 1 < args.Length)
                port = int.Parse(args[index + 1]);

            var server = new PlatformServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            server.Start(port);
            Console.WriteLine("Quanelin platform stand-in listening on port " + port + ". Sign-in: FIREBASE_AUTH_EMULATOR_HOST=localhost:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
