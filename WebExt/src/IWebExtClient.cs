/*
 * Contract for the local object that answers request strings passed through WebExtHandler.
 */
namespace WebExt
{
    public interface IWebExtClient
    {
        string HandleRequest(string req);
    }
}
