using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DalvaLia;
using Quanelin.Core.Config;
using QuanelinPlatform;
using Xunit;

// The runtime state, the active document and the console are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalvaLia.Tests
{
    /// <summary>
    /// The platform stand-in started once in-process on a free port, with sign-in pointed at it
    /// the way the Firebase emulator setting does.
    /// </summary>
    internal static class TestPlatform
    {
        private static readonly Lazy<PlatformServer> Server = new Lazy<PlatformServer>(() =>
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = new PlatformServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            server.Start(port);
            Environment.SetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST", "localhost:" + port);
            return server;
        });

        public static PlatformServer Platform => Server.Value;

        public static string Url => "http://tenant.app-dev.platform.example:" + Platform.Port + "/p4d";

        /// <summary>The settings the login form hands to the sign-in services.</summary>
        public static IAppConfig LoginConfig(string user)
        {
            return new AppConfig { QuanelinUrl = Url, UserEmail = user, UserPassword = string.Empty, RememberMe = false };
        }

        /// <summary>A new host document with the plug-in loaded, as Rhino starts it.</summary>
        public static void StartHost()
        {
            Assert.True(RhinoHost.Host.LoadPlugIn(typeof(DalvaLiaPlugin).Assembly));
        }

        /// <summary>Runs the action with the console captured, and returns what it printed.</summary>
        public static string CaptureConsole(Action action)
        {
            TextWriter original = Console.Out;
            var captured = new SynchronizedStringWriter();
            Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return captured.ToString();
        }

        internal sealed class SynchronizedStringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (this) base.Write(value);
            }

            public override void Write(string value)
            {
                lock (this) base.Write(value);
            }

            public override void WriteLine(string value)
            {
                lock (this) base.WriteLine(value);
            }

            public override string ToString()
            {
                lock (this) return base.ToString();
            }
        }
    }
}
