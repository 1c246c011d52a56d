// Stands in for the Mitaro3Toolkit library: AccountInformation, the base of the app's account information,
// written from the app's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Auth;

namespace Mitaro3Toolkit.Shared
{
    /// <summary>
    /// The stored logins, one account per user name in the SecureStorageAccountStore. The current
    /// user is the account marked LastLoggedInUser; the last account saved is the previous user.
    /// </summary>
    public class AccountInformation
    {
        #region Konstanten
        // The app's NotificationWebsocketManager reads and updates the same accounts under this id.
        private const string ACCOUNT_SERVICE = "de.caldelio.one";

        private const string KEY_PASSWORD = "Password";
        private const string KEY_TOKEN = "Token";
        private const string KEY_LAST_LOGGED_IN_USER = "LastLoggedInUser";
        private const string KEY_ORGANISATION = "Organisation";
        private const string KEY_USER = "User";
        private const string KEY_USERINFO = "Userinfo";
        private const string KEY_LOGIN_PREFERENCE = "LoginPreference";
        private const string KEY_LAST_LOGIN_DATE = "LastLoginDate";

        // The app's default login frequency, for a user with none stored.
        private const string DEFAULT_LOGIN_PREFERENCE = "IMMER";
        #endregion

        #region Benutzer
        /// <summary>
        /// Saves the user as the current one; every other account stops being the current user.
        /// </summary>
        public Task StoreNewUser(string username, string password, string token, string lastLoggedInUser, string organisation, string user, string userinfo, string loginPreference)
        {
            List<Account> accounts = Accounts();
            accounts.RemoveAll(a => IstBenutzer(a, username));
            foreach (Account account in accounts)
            {
                account.Properties[KEY_LAST_LOGGED_IN_USER] = "False";
            }
            accounts.Add(new Account(username, new Dictionary<string, string>
            {
                { KEY_PASSWORD, password },
                { KEY_TOKEN, token },
                { KEY_LAST_LOGGED_IN_USER, lastLoggedInUser },
                { KEY_ORGANISATION, organisation },
                { KEY_USER, user },
                { KEY_USERINFO, userinfo },
                { KEY_LOGIN_PREFERENCE, loginPreference }
            }));
            SecureStorageAccountStore.SaveAccounts(ACCOUNT_SERVICE, accounts);
            return Task.CompletedTask;
        }

        public bool HasUser()
        {
            return CurrentAccount() != null;
        }

        /// <summary>
        /// True when a user was stored before and it is someone else.
        /// </summary>
        public bool IsNewUser(string username)
        {
            Account previous = Accounts().LastOrDefault();
            return previous != null && !IstBenutzer(previous, username);
        }

        /// <summary>
        /// True when the stored organisation of that user differs; the new one is stored then, and
        /// the user is no longer logged in automatically.
        /// </summary>
        public async Task<bool> HasOrganisationChanged(string mail, string organisation)
        {
            Account account = Accounts().Find(a => IstBenutzer(a, mail));
            if (account == null || Property(account, KEY_ORGANISATION) == organisation)
            {
                return false;
            }
            account.Properties[KEY_ORGANISATION] = organisation;
            account.Properties[KEY_LAST_LOGGED_IN_USER] = "False";
            await SecureStorageAccountStore.SaveAsync(account, ACCOUNT_SERVICE);
            return true;
        }

        public void ResetLastLoggedInUser()
        {
            List<Account> accounts = Accounts();
            foreach (Account account in accounts)
            {
                account.Properties[KEY_LAST_LOGGED_IN_USER] = "False";
            }
            SecureStorageAccountStore.SaveAccounts(ACCOUNT_SERVICE, accounts);
        }

        public string GetUsername()
        {
            return CurrentAccount()?.Username;
        }

        public string GetPassword()
        {
            return Property(CurrentAccount(), KEY_PASSWORD);
        }

        /// <summary>
        /// The JSON of the current user's UserDto.
        /// </summary>
        public string GetUser()
        {
            return Property(CurrentAccount(), KEY_USER);
        }

        /// <summary>
        /// The JSON of the current user's UserinfoDto.
        /// </summary>
        public string GetUserinfo()
        {
            return Property(CurrentAccount(), KEY_USERINFO);
        }
        #endregion

        #region Anmeldung
        public Task<string> GetLoginPreference(string username)
        {
            string loginPreference = Property(Accounts().Find(a => IstBenutzer(a, username)), KEY_LOGIN_PREFERENCE);
            return Task.FromResult(string.IsNullOrEmpty(loginPreference) ? DEFAULT_LOGIN_PREFERENCE : loginPreference);
        }

        /// <summary>
        /// Stored for the current user; without one there is nothing to store it with.
        /// </summary>
        public async Task StoreLoginPreference(string loginPreference)
        {
            Account account = CurrentAccount();
            if (account != null)
            {
                account.Properties[KEY_LOGIN_PREFERENCE] = loginPreference;
                await SecureStorageAccountStore.SaveAsync(account, ACCOUNT_SERVICE);
            }
        }

        /// <summary>
        /// Throws when no current user or no date is stored.
        /// </summary>
        public DateTime GetLastLoginDate()
        {
            string ticks = Property(CurrentAccount(), KEY_LAST_LOGIN_DATE);
            if (ticks == null)
            {
                throw new InvalidOperationException("Kein letztes Anmeldedatum gespeichert.");
            }
            return new DateTime(long.Parse(ticks));
        }

        public void SetLastLoginDate(DateTime date)
        {
            Account account = CurrentAccount();
            if (account != null)
            {
                account.Properties[KEY_LAST_LOGIN_DATE] = date.Ticks.ToString();
                SecureStorageAccountStore.SaveAsync(account, ACCOUNT_SERVICE).Wait();
            }
        }
        #endregion

        #region Hilfen
        private static List<Account> Accounts()
        {
            return SecureStorageAccountStore.FindAccounts(ACCOUNT_SERVICE);
        }

        private static Account CurrentAccount()
        {
            return Accounts().LastOrDefault(a => "true".Equals(Property(a, KEY_LAST_LOGGED_IN_USER), StringComparison.OrdinalIgnoreCase));
        }

        private static bool IstBenutzer(Account account, string username)
        {
            return string.Equals(account.Username, username, StringComparison.OrdinalIgnoreCase);
        }

        private static string Property(Account account, string key)
        {
            if (account == null || !account.Properties.TryGetValue(key, out string value))
            {
                return null;
            }
            return value;
        }
        #endregion
    }
}
