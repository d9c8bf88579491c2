/*
 * Tests the native messaging host end to end by sending one framed message to sabnativehost.exe
 * and checking the framed reply. Each frame is a 4-byte length in BitConverter's byte order,
 * followed by UTF-8 JSON. RelayThroughLauncher registers the IPC server channel that the host
 * connects to and installs a client whose answer each test chooses. That covers the echo,
 * empty-answer, exception, missing-client and missing-launcher cases.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using WebExt;
using Xunit;

namespace Tests
{
    // Hosts WebExtHandler over IPC as the launcher does and runs the built sabnativehost.exe under
    // mono as the browser does. The tests of one class never run in parallel.
    public class NativeHostTests
    {
        /// <summary>
        /// Lets each test supply the request handling as a function.
        /// </summary>
        private class Client : IWebExtClient
        {
            private readonly Func<string, string> answer;

            public Client(Func<string, string> answer)
            {
                this.answer = answer;
            }

            public string HandleRequest(string req)
            {
                return answer(req);
            }
        }

        /// <summary>
        /// Starts the host, writes one framed message, closes stdin and reads stdout to the end,
        /// then returns the reply body without its prefix.
        /// </summary>
        private static string RunNativeHost(string message)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sabnativehost.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var host = Process.Start(start))
            {
                // Stderr is drained in the background so the host cannot block on a full stderr
                // pipe while stdout is read.
                var stderr = host.StandardError.ReadToEndAsync();
                byte[] body = Encoding.UTF8.GetBytes(message);
                // Native messaging length prefix: 4 bytes holding the body's byte count, not its
                // character count.
                host.StandardInput.BaseStream.Write(BitConverter.GetBytes(body.Length), 0, 4);
                host.StandardInput.BaseStream.Write(body, 0, body.Length);
                // Closing stdin tells the host that no more messages will follow.
                host.StandardInput.Close();
                var reply = new MemoryStream();
                host.StandardOutput.BaseStream.CopyTo(reply);
                host.WaitForExit();
                stderr.Wait();
                byte[] framed = reply.ToArray();
                // The reply must be exactly one frame whose prefix equals the remaining byte
                // count.
                Assert.Equal(framed.Length - 4, BitConverter.ToInt32(framed, 0));
                return Encoding.UTF8.GetString(framed, 4, framed.Length - 4);
            }
        }

        private static string RelayThroughLauncher(Func<IWebExtClient> getClient, string message)
        {
            // The name is built from the session id as the launcher builds it, so the host finds
            // this channel.
            var channel = new IpcServerChannel("SABLauncherInstance_" + Process.GetCurrentProcess().SessionId);
            ChannelServices.RegisterChannel(channel, false);
            try
            {
                WebExtHandler.Register();
                WebExtHandler.GetClient = getClient;
                return RunNativeHost(message);
            }
            finally
            {
                // Unregistering in finally frees the name for the next test, even when the run or
                // an assertion fails.
                ChannelServices.UnregisterChannel(channel);
            }
        }

        [Fact]
        public void RelaysTheMessageAndFramesTheClientsAnswer()
        {
            // The non-ASCII character checks that UTF-8 survives both directions.
            string message = "{\"cmd\":\"hello\",\"name\":\"J\u00e4rvi\"}";
            Assert.Equal(message, RelayThroughLauncher(() => new Client(req => req), message));
        }

        [Fact]
        public void AnswersAnEmptyObjectForAnEmptyAnswer()
        {
            Assert.Equal("{}", RelayThroughLauncher(() => new Client(req => ""), "{\"cmd\":\"list\"}"));
        }

        [Fact]
        public void AnswersTheEscapedMessagesOfAnException()
        {
            Func<string, string> fail = req => throw new InvalidOperationException("bad \"cmd\\\"", new ArgumentException("inner"));
            Assert.Equal(
                "{ \"error\": \"bad \\u0022cmd\\u005c\\u0022\\u000d\\u000ainner\\u000d\\u000a\\u000d\\u000a\", \"showToUser\":true }",
                RelayThroughLauncher(() => new Client(fail), "{}"));
        }

        [Fact]
        public void AnswersOneBlockPerInnerExceptionOfAnAggregateException()
        {
            // The nested aggregates are flattened to "a" and "b", each followed by a blank line,
            // and the aggregates' own messages are left out.
            Func<string, string> fail = req => throw new AggregateException(new Exception("a"), new AggregateException(new Exception("b")));
            Assert.Equal(
                "{ \"error\": \"a\\u000d\\u000a\\u000d\\u000ab\\u000d\\u000a\\u000d\\u000a\", \"showToUser\":true }",
                RelayThroughLauncher(() => new Client(fail), "{}"));
        }

        [Fact]
        public void AnswersNoWithoutAClient()
        {
            // A null client factory makes the host answer a plain "no" error without showToUser.
            Assert.Equal("{ \"error\":\"no\" }", RelayThroughLauncher(null, "{}"));
        }

        [Fact]
        public void AnswersNotFoundWithoutALauncher()
        {
            // With no channel registered, the host answers a message key that is meant to be shown
            // to the user.
            Assert.Equal("{ \"error\": \"m:err.sablauncher.notfound\", \"showToUser\":true }", RunNativeHost("{}"));
        }
    }
}
