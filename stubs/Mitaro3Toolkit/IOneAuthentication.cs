// Stands in for the Mitaro3Toolkit library: the sign-on interface the app-compiled OneAuthentication implements,
// and the JSON results it reads, written from the app's calls.
using System;
using System.Threading.Tasks;

namespace Mitaro3Toolkit
{
    public interface IOneAuthentication
    {
        string Token { get; }

        /// <summary>
        /// Item1 is success, Item2 the error text for the user.
        /// </summary>
        Task<Tuple<bool, string>> AuthenticateAsync(string username, string password);

        Task<bool> ValidateAsync();
    }
}

namespace Mitaro3Toolkit.Shared
{
    public class TokenResultShort
    {
        public string TokenId { get; set; }
    }
}
