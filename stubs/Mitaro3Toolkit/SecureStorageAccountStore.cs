// Stands in for the Mitaro3Toolkit library: SecureStorageAccountStore, the store of the saved accounts,
// written from the app's calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Auth;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// Accounts (user name and properties) kept as JSON in accounts.json in the app data folder,
    /// grouped by service id, in the order they were first saved.
    /// </summary>
    public static class SecureStorageAccountStore
    {
        private static readonly object _lock = new object();

        private class GespeichertesKonto
        {
            public string Username { get; set; }
            public Dictionary<string, string> Properties { get; set; }
        }

        private static string DateiPfad
        {
            get { return Path.Combine(CommonUtils.getAppDataPath(), "accounts.json"); }
        }

        public static Task<List<Account>> FindAccountsForServiceAsync(string serviceId)
        {
            return Task.FromResult(FindAccounts(serviceId));
        }

        /// <summary>
        /// Replaces the saved account with the same user name, or adds it at the end.
        /// </summary>
        public static Task SaveAsync(Account account, string serviceId)
        {
            lock (_lock)
            {
                List<Account> accounts = FindAccounts(serviceId);
                int index = accounts.FindIndex(a => a.Username == account.Username);
                if (index >= 0)
                {
                    accounts[index] = account;
                }
                else
                {
                    accounts.Add(account);
                }
                SaveAccounts(serviceId, accounts);
            }
            return Task.CompletedTask;
        }

        public static void DeleteAllSavedUsers()
        {
            lock (_lock)
            {
                File.Delete(DateiPfad);
            }
        }

        #region Datei
        internal static List<Account> FindAccounts(string serviceId)
        {
            lock (_lock)
            {
                Dictionary<string, List<GespeichertesKonto>> dienste = Lesen();
                if (!dienste.TryGetValue(serviceId, out List<GespeichertesKonto> konten))
                {
                    return new List<Account>();
                }
                return konten.Select(k => new Account(k.Username, k.Properties)).ToList();
            }
        }

        /// <summary>
        /// Writes the accounts of one service as given (order and all), replacing what was saved.
        /// </summary>
        internal static void SaveAccounts(string serviceId, List<Account> accounts)
        {
            lock (_lock)
            {
                Dictionary<string, List<GespeichertesKonto>> dienste = Lesen();
                dienste[serviceId] = accounts
                    .Select(a => new GespeichertesKonto { Username = a.Username, Properties = new Dictionary<string, string>(a.Properties) })
                    .ToList();
                File.WriteAllText(DateiPfad, JsonConvert.SerializeObject(dienste, Formatting.Indented));
            }
        }

        private static Dictionary<string, List<GespeichertesKonto>> Lesen()
        {
            if (!File.Exists(DateiPfad))
            {
                return new Dictionary<string, List<GespeichertesKonto>>();
            }
            return JsonConvert.DeserializeObject<Dictionary<string, List<GespeichertesKonto>>>(File.ReadAllText(DateiPfad))
                ?? new Dictionary<string, List<GespeichertesKonto>>();
        }
        #endregion
    }
}
