/*
 * Holds the OAuth settings used for Google sign-in, plus string keys for notification bundles,
 * carousel pages and badge-count updates.
 */
using System;

namespace One
{
    public class Constants
    {
        // Obtain these 3 values after you register your app in the Google Developers or Console
        //
        // http://developer.android.com/google/auth/oauth.html
        //
        // https://console.developers.google.com
        // 
        public static string ClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
        /// <summary>
        /// The settings in this group are mutable static fields rather than constants, so any code
        /// can reassign them at runtime before sign-in reads them.
        /// </summary>
        public static string ClientSecret = "";

        public static string Scope = "https://www.googleapis.com/auth/userinfo.email";     // additional scopes may be added using spaces as separators, e.g. plusme or another

        /// <summary>
        /// The authorize, token and user-info endpoints are Google's OAuth 2.0 endpoints. The
        /// redirect address must match the one registered for the client id.
        /// </summary>
        public static string AuthorizeUrl = "https://accounts.google.com/o/oauth2/auth";

        public static string RedirectUrl = "http://blank.org";

        public static string AccessTokenUrl = "https://accounts.google.com/o/oauth2/token";

        public static string UserInfoUrl = "https://www.googleapis.com/oauth2/v2/userinfo";

        /// <summary>
        /// Each key below has a value identical to its name. Because they are const, their values
        /// are compiled into every caller that uses them.
        /// </summary>
        public const string ACTION_NOTIFICATION = "ACTION_NOTIFICATION";

        public const string BUNDLE_EXTRA_GCM_CHATID = "BUNDLE_EXTRA_GCM_CHATID";

        public const string BUNDLE_EXTRA_GCM = "BUNDLE_EXTRA_GCM";

        public const string BUNDLE_EXTRA_GCM_NOTIFICATIONID = "BUNDLE_EXTRA_GCM_NOTIFICATIONID";

        /// <summary>
        /// Identifiers for the carousel pages of the group flow. Senders and receivers must compare
        /// against the same constant.
        /// </summary>
        public const string CAROUSELVIEW_GROUP_ADD_PARTICIPANTS_PAGE = "CAROUSELVIEW_GROUP_ADD_PARTICIPANTS_PAGE";

        public const string CAROUSELVIEW_GROUP_INFORMATION_PAGE = "CAROUSELVIEW_GROUP_INFORMATION_PAGE";


        public const string CAROUSELVIEW_GROUP_SELECT_PATIENT_PAGE = "CAROUSELVIEW_GROUP_SELECT_PATIENT_PAGE";

        /// <summary>
        /// Two separate keys for badge-count updates, so message and dashboard badges can be
        /// signalled independently.
        /// </summary>
        public const string MESSAGE_UPDATE_BADGE_COUNT = "MESSAGE_UPDATE_BADGE_COUNT";

        public const string DASHBOARD_UPDATE_BADGE_COUNT = "DASHBOARD_UPDATE_BADGE_COUNT";
    }
}
