// Stands in for Xamarin.Auth.Account; the shared code reads Account.Username and reads and writes
// Account.Properties["Organisation" | "LastLoggedInUser"] of the accounts the toolkit's account
// store yields, which builds them with new Account(username, properties).
using System.Collections.Generic;

namespace Xamarin.Auth
{
    /// <summary>
    /// A stored user with named properties.
    /// </summary>
    public class Account
    {
        public Account(string username, IDictionary<string, string> properties)
        {
            Username = username;
            if (properties != null)
            {
                Properties = new Dictionary<string, string>(properties);
            }
        }

        public string Username { get; set; }

        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }
}
