/*
 * Runs one request and response exchange over standard input and output: Main gets a handler,
 * reads one length-prefixed UTF-8 JSON message, passes it to the handler and writes the answer
 * back with the same framing. Any exception while reading or handling, and a missing handler, both
 * become a JSON error object built by ErrorResp, whose text is escaped by EscapeJson. The
 * FormatException helpers collect messages from inner and aggregated exceptions. Diagnostics go to
 * standard error, because standard output carries only framed messages.
 */
using System;
using System.Text;
using System.IO;
using WebExt;

namespace sab_native_host
{
    internal class Program
    {
        static public void Main(string[] args)
        {

            IWebExtHandler handler = WebExtHandler.GetHandler();

            // With no handler, Main still writes a framed error response, so the reader is always
            // answered.
            if (handler != null)
            {
                string res;
                try
                {
                    // Step 1: Read next message from stdin
                    string json = Read();

                    // Step 2: Let the handler answer the message
                    res = handler.HandleRequest(json);
                    // make sure to answer something valid
                    if (res.Length == 0)
                    {
                        // An empty handler result is replaced by an empty JSON object so the reply
                        // is still valid JSON.
                        res = "{}";
                    }
                }
                catch (Exception e)
                {
                    // internal exception - give hints (but not too much) about error location.
                    res = ErrorResp(FormatException(e, (msg => msg)));
                }

                // Step 3: Write Response
                Write(res);
            }
            else
            {
                // No SecureAnyBox launcher running! Abort communication.
                System.Console.Error.WriteLine("SecureAnyBoxLauncher is not running! -> cannot handle requests");
                Write(ErrorResp("m:err.sablauncher.notfound"));
            }
        }

        /// <summary>
        /// The message is escaped so that quotes or line breaks in exception text cannot end the
        /// JSON string early.
        /// </summary>
        internal static string ErrorResp(string msg) 
        {
            return "{ \"error\": \"" + EscapeJson(msg) + "\", \"showToUser\":true }";
        }
        public static string Read()
        {
            var stdin = System.Console.OpenStandardInput();

            var lengthBytes = new byte[4];
            // BitConverter decodes the 4-byte prefix in the machine's byte order; for example,
            // bytes 10 00 00 00 give 16 on little-endian hardware.
            stdin.Read(lengthBytes, 0, 4);
            int length = BitConverter.ToInt32(lengthBytes, 0);
            System.Console.Error.WriteLine("req len: " + length);

            var buffer = new byte[length];
            int read = 0;
            // Stream.Read may return fewer bytes than asked, so the loop reads until the whole
            // length has arrived. If the stream ends first, the loop stops and the unfilled tail
            // of the buffer stays zero.
            while (read < length)
            {
                int n = stdin.Read(buffer, read, length - read);
                if (n <= 0)
                {
                    break;
                }
                read += n;
            }

            return Encoding.UTF8.GetString(buffer);
        }

        public static void Write(string msg)
        {
            var bytes = Encoding.UTF8.GetBytes(msg);
            var stdout = Console.OpenStandardOutput();
            // The prefix counts UTF-8 bytes, not characters; for example, "{}" gets the prefix 2.
            // Flush pushes the message to the reader at once.
            WriteResponseLen(bytes, stdout);
            stdout.Write(bytes, 0, bytes.Length);
            stdout.Flush();
        }

        private static void WriteResponseLen(byte[] bytes, Stream stdout)
        {
            var len = BitConverter.GetBytes(bytes.Length);
            stdout.Write(len, 0, len.Length);
        }

        internal static string FormatException(Exception e, Func<string, string> formatMessage)
        {
            // Flattening lifts the exceptions inside nested AggregateExceptions into one list, and
            // each gets its own block of lines.
            if (e is AggregateException ae)
            {
                return FormatExceptionMessages(ae.Flatten().InnerExceptions);
            }
            else
            {
                return FormatExceptionMessages(e);
            }
        }
        internal static string FormatExceptionMessages(Exception e)
        {
            StringBuilder sb = new StringBuilder(500);
            AppendInnerException(sb, e, "");
            sb.Append("\r\n");
            return sb.ToString();
        }
        internal static string FormatExceptionMessages(System.Collections.Generic.IList<Exception> exceptions)
        {
            StringBuilder sb = new StringBuilder(500);
            foreach (Exception e in exceptions)
            {
                AppendInnerException(sb, e, "");
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Recursion writes the chain from the outermost message inward, one per line. The prefix
        /// applies only to the first line, because the recursive call passes an empty one.
        /// </summary>
        internal static void AppendInnerException(StringBuilder sb, Exception e, string prefix)
        {
            sb.Append(prefix);
            sb.Append(e.Message);
            sb.Append("\r\n");

            if (e.InnerException != null)
            {
                AppendInnerException(sb, e.InnerException, "");
            }
        }

        internal static string  EscapeJson(string txt)
        {
            StringBuilder sb = new StringBuilder(txt.Length * 2);
            // https://stackoverflow.com/a/12218091/1566841
            // this is a simplified backslashifier: always escape 0x00..0x1f, quote and backslash
            foreach (char c in txt)
            {
                if ((c == '\"') || (c == '\\') || (0x00 <= c && c <= 0x1f))
                {
                    sb.Append("\\u");
                    sb.Append(string.Format("{0:x4}", (int)c));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
