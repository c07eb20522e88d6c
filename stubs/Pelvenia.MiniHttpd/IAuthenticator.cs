// Stand-in for Pelvenia.MiniHttpd (the product's HTTP server, not available): how the server asks
// whether a request's user name and password are good.
namespace Pelvenia.MiniHttpd
{
    public interface IAuthenticator
    {
        bool Authenticate(string username, string password);
    }
}
