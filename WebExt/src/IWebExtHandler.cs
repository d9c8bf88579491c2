/*
 * Interface a second process calls through a remoting proxy to send a request string and get a
 * reply.
 */
namespace WebExt
{
    public interface IWebExtHandler
    {
        string HandleRequest(string req);
    }
}
