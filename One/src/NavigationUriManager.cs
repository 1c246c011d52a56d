/*
 * Lazily created singleton that holds the current page and sub-page URIs, plus the page-name
 * constants used for navigation. pageMap turns a page name into a tab index.
 */
using System;
using System.Collections.Generic;
using One.Views;

namespace One
{
    public sealed class NavigationUriManager
    {
        private NavigationUriManager()
        {
        }

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe initialisation, so only one instance is created
        /// even under concurrent first access.
        /// </summary>
        private static readonly Lazy<NavigationUriManager> lazy =
            new Lazy<NavigationUriManager>(() => new NavigationUriManager());

        public static NavigationUriManager Instance { get { return lazy.Value; } }

        /// <summary>
        /// Plain settable state with no validation. Whoever navigates is responsible for keeping it
        /// current.
        /// </summary>
        public string CurrentPageUri { get; set; }
        public string CurrentSubPageUri { get; set; }

        /// <summary>
        /// Maps four page names to tab positions 0 to 3. For example, pageMap[CHATS_PHONE_PAGE] is
        /// 1. MESSAGE_PHONE_PAGE has no entry, so indexing with it throws KeyNotFoundException, and
        /// TryGetValue returns false.
        /// </summary>
        public Dictionary<string, int> pageMap = new Dictionary<string, int>() { {DASHBOARD_PAGE, 0 }, {CHATS_PHONE_PAGE, 1 }, {ALLGEMEINE_KONTAKTE_PAGE,2 },{ OPTIONEN_PAGE, 3} };

        public const string NAVPARAMKEY_TAB = "NAVPARAMKEY_TAB";

        /// <summary>
        /// Constants are nameof the view types, so renaming a view class renames the key
        /// automatically.
        /// </summary>
        public const string CHATS_PHONE_PAGE = nameof(ChatsPhonePage);
        public const string ALLGEMEINE_KONTAKTE_PAGE = nameof(AllgemeineKontaktePage);
        public const string OPTIONEN_PAGE = nameof(OptionenPage);
        public const string DASHBOARD_PAGE = nameof(DashboardPage);
        public const string MESSAGE_PHONE_PAGE = nameof(MessagePhonePage);
    }
}
