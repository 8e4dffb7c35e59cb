/*
 * Gathers compile-time settings for each cloud service: app keys and secrets, OAuth authorize,
 * token and API addresses, requested scopes and redirect targets, plus a trial upload cap and a
 * timestamp format. Every member is const, so callers read them as Constants._Name without
 * creating an instance.
 */
namespace Photo2Cloud.Core
{
    public class Constants
    {
        public const int _MaxTrialUploads = 5;
        /// <summary>
        /// Fixed width, with the most significant field first: four-digit year, month, day, 24-hour
        /// hour, minute, second and hundredths, sixteen digits in all. Strings built with it
        /// therefore sort in time order.
        /// </summary>
        public const string _DatetimeFormat = "yyyyMMddHHmmssff";

        //FLICKR constant values
        public const string _Flickr_AppKey = "YOUR_FLICKR_APP_KEY";
        public const string _Flickr_Secret = "YOUR_FLICKR_SECRET";

        //4SHARED constant values
        public const string _4Shared_AppKey = "YOUR_4SHARED_APP_KEY";
        public const string _4Shared_Secret = "YOUR_4SHARED_SECRET";

        //PICASAWEB and GOOGLE DRIVE constant values
        public const string _Google_ClientID = "YOUR_GOOGLE_CLIENT_ID";
        public const string _Google_Secret = "YOUR_GOOGLE_SECRET";
        /// <summary>
        /// Several scopes are joined by single spaces, the separator OAuth 2.0 uses in its scope
        /// parameter.
        /// </summary>
        public const string _Picasa_Scope = "https://picasaweb.google.com/data/ https://www.googleapis.com/auth/userinfo.email https://www.googleapis.com/auth/userinfo.profile";
        public const string _Drive_Scope = "https://docs.google.com/feeds/ https://docs.googleusercontent.com/ https://www.googleapis.com/auth/userinfo.email https://www.googleapis.com/auth/userinfo.profile";
        public const string _Google_Auth = "http://accounts.google.com";
        public const string _Flickr_Auth = "http://m.flickr.com/auth-YOUR_FLICKR_AUTH_ID";


        //DROPBOX constant values
        public const string _Dropbox_AppKey = "YOUR_DROPBOX_APP_KEY";
        public const string _Dropbox_AppSecret = "YOUR_DROPBOX_APP_SECRET";

        //BOX constant values
        public const string _Box_AppKey = "YOUR_BOX_APP_KEY";

        //SKYDRIVE constants
        public const string _Skydrive_ClientId = "YOUR_SKYDRIVE_CLIENT_ID";
        public const string _Skydrive_ClientSecret = "YOUR_SKYDRIVE_CLIENT_SECRET";
        public const string _Skydrive_OAuthAuthorizeUri = "https://oauth.live.com/authorize";
        public const string _Skydrive_GetToken = "https://oauth.live.com/token";
        public const string _Skydrive_ApiServiceUri = "https://apis.live.net/v5.0/";
        /// <summary>
        /// Unlike the Google scopes, these entries are separated by a comma and a space.
        /// </summary>
        public const string _Skydrive_scopes = "wl.skydrive_update, wl.offline_access ";
        public const string _Skydrive_RedirectUri = "https://oauth.live.com/desktop";
        public const string _Skydrive_Logout = "http://accountservices.msn.com";
    }
}
