// Stand-in for the launcher, the program that hosts WebExt's WebExtHandler for the native
// messaging host (not rebuilt): it does the launcher's part and no more, with a client that
// answers each request with the request itself. It runs until it is stopped (Ctrl+C or kill).
using System;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using WebExt;

namespace Launcher
{
    internal class EchoClient : IWebExtClient
    {
        public string HandleRequest(string req)
        {
            return req;
        }
    }

    internal class Program
    {
        static void Main(string[] args)
        {
            string name = "SABLauncherInstance_" + Process.GetCurrentProcess().SessionId;
            ChannelServices.RegisterChannel(new IpcServerChannel(name), false);
            WebExtHandler.Register();
            WebExtHandler.GetClient = () => new EchoClient();
            Console.WriteLine("Launcher stand-in listening on ipc://" + name + "/WebExtHandler");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
