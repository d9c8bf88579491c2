/*
 * Exposes a .NET Remoting service so another process in the same logon session can pass a request
 * string to this one. Register publishes WebExtHandler in single-call mode, and GetHandler
 * connects to it through an ipc URL built from the session id. Each remote HandleRequest call runs
 * on a new instance and hands the request to whatever client the static GetClient factory returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;

namespace WebExt
{
    public class WebExtHandler : MarshalByRefObject, IWebExtHandler
    {
        const string IPC_CHANNEL_NAME = "SABLauncherInstance";
        /// <summary>
        /// Static because SingleCall mode builds a new handler for every call; while null, requests
        /// get the error reply.
        /// </summary>
        public static Func<IWebExtClient> GetClient { get; set; }

        public static bool Register()
        {
            try
            {
                RemotingConfiguration.RegisterWellKnownServiceType(
                    typeof(WebExtHandler),
                    "WebExtHandler",
                    System.Runtime.Remoting.WellKnownObjectMode.SingleCall);
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed to register WebExt service: " + e.Message);
                Console.Error.WriteLine();
            }
            return false;
        }

        private static string IpcChannelInstanceName
        {
            // Adding the session id keeps processes in separate logon sessions on separate channel
            // names.
            get { return IPC_CHANNEL_NAME + "_" + Process.GetCurrentProcess().SessionId.ToString(); }
        }

        public static IWebExtHandler GetHandler()
        {
            try
            {
                string service = string.Format("ipc://{0}/{1}", IpcChannelInstanceName, "WebExtHandler");
                IWebExtHandler handler = (IWebExtHandler) RemotingServices.Connect(typeof(IWebExtHandler), service);
                // Touches the proxy once so that a server which cannot be reached throws here,
                // inside the try.
                TextWriter.Null.WriteLine(handler.ToString());
                return handler;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Couldn't get remote IWebExtHandler object: " + e.Message);
            }
            return null;
        }

        Exception RootCause(Exception e)
        {
            while (e.InnerException != null)
            {
                e = e.InnerException;
            }
            return e;
        }

        public string HandleRequest(string req)
        {
            if (GetClient != null)
            {
                IWebExtClient client = GetClient();
                return client.HandleRequest(req);
            }
            // Fixed JSON reply when no client factory has been set.
            return "{ \"error\":\"no\" }";
        }
    }
}
