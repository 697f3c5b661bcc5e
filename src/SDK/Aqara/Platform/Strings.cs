/*
 * The driver's text resources: option names and English texts (Strings), the messages shown to
 * the user and the sensor kinds (Env), and the platform base's own labels (Local).
 */
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Aqara.Platform
{
    /// <summary>
    /// The option names are spelled like the cloud client's fields appId, keyId, appKey, region and
    /// holdSeconds. The host passes an option's name to setValue as the part before '='.
    /// </summary>
    public static class Strings
    {
        public const string host = "Aqara";
        /// <summary>
        /// This is the step name the host passes to apply for both the opening step and the
        /// feedback link step.
        /// </summary>
        public const string application = "application";

        // Option names.
        public const string appIDName = "appId";
        public const string appIDPopup = "The App ID of your Aqara developer application.";
        public const string appIDPrompt = "App ID";
        public const string keyIDName = "keyId";
        public const string keyIDPopup = "The Key ID of your Aqara developer application.";
        public const string keyIDPrompt = "Key ID";
        public const string appSecName = "appKey";
        public const string appSecPopup = "The App Key (secret) of your Aqara developer application.";
        public const string appSecPrompt = "App Key";
        /// <summary>
        /// The cloud client builds its default API and push addresses from this value, and a reply
        /// of code 109 means the value does not fit the account.
        /// </summary>
        public const string regionName = "region";
        public const string regionPopup = "The region where your Aqara account was created.";
        public const string regionLabel = "Region";
        public const string username = "username";
        public const string usernameText = "The email or phone number of your Aqara account.";
        public const string usernamePrompt = "Account";
        public const string passwdName = "password";
        public const string passwdHint = "The code sent to your account; leave empty while a token is saved.";
        public const string passwdPrompt = "Code";
        /// <summary>
        /// The client's apiBase falls back to the region's address when empty, and pushServer falls
        /// back when null; the default push address is the region's host with port 9876.
        /// </summary>
        public const string apiServer = "apiServer";
        public const string apiHint = "Development only: the address of the cloud API, instead of the region's.";
        public const string apiPrompt = "API server";
        public const string pushServer = "pushServer";
        public const string pushHint = "Development only: the push name server as host:port, instead of the region's.";
        public const string pushPrompt = "Push server";
        /// <summary>
        /// The cloud client's holdSeconds starts at 30.
        /// </summary>
        public const string holdName = "holdSeconds";
        public const string holdHint = "How long a tilt sensor stays on after it moves, in seconds.";
        public const string holdPrompt = "Hold time";

        // Hidden saved slots: tokens per source, the last code tried, the code-request marker.
        public const string tokens = "code";
        public const string lastCode = "codeSrc";
        public const string codeRequest = "token";

        /// <summary>
        /// The trailing space keeps whatever is placed after the prefix apart from it.
        /// </summary>
        public const string codePrefix = "Account ";
        public const string pressed = "Button";
        public const string lux = "Bright";
        public const string angle = "Tilted";
        public const string luxHint = "On while the sensor reports it.";
        public const string angleHint = "On while the sensor is tilted.";
        public const string topErr = "Platform could not start";
        public const string applyError = "Applying the settings failed";
        /// <summary>
        /// The cloud client reports a wrong region (reply 109) through onInvalidIP; link and set
        /// leave it out of onError.
        /// </summary>
        public const string incorrectIPExplained = "The region does not match the Aqara account; choose the account's region and apply again.";
    }

    public static class Env
    {
        // Sensor kinds, as AqaraSensor.Kinds names them where one fits.
        public const string contact = "contact";
        public const string motion = "motion";
        public const string occupancy = "occupancy";
        public const string leak = "alarming";
        public const string lux = "lux";
        public const string tilt = "orientation";

        public static class LanguageResource
        {
            public const string hostName = "Aqara";
            public const string hostURL = "https://developer.aqara.com";
            public const string appIDInvalid = "Enter the App ID.";
            public const string keyIDInvalid = "Enter the Key ID.";
            public const string appSecInvalid = "Enter the App Key.";
            public const string usernameInvalid = "Enter the account.";
            /// <summary>
            /// checkLogin, requestCode and signIn answer null when no reply came, false on a reply
            /// with a non-zero code, and true on code 0.
            /// </summary>
            public const string appNotEnabled = "The Aqara cloud does not accept this application: check the App ID, Key ID and App Key, and that the application is enabled.";
            public const string wrongLogin = "The code was not accepted; request a new one by clearing the code and applying.";
            public const string loginError = "No answer from the Aqara cloud while signing in; apply again later.";
            /// <summary>
            /// Both texts begin with " : ", so each reads as the end of a sentence that other text
            /// starts.
            /// </summary>
            public const string emailSent = " : a code was sent; enter it as the code and apply.";
            public const string previouslyFailed = " : a code was requested less than ten minutes ago and the sign-in has not completed; enter that code, or apply again later.";
            public const string noClientOrCode = "Enter the code sent to the account, or open the application step to request a new one.";
            public const string failedBadCred = "The Aqara cloud did not accept this account.";
            public const string failedNoNet = "No answer from the Aqara cloud; check the network and apply again.";
            /// <summary>
            /// link and set treat reply code 108 as a refused token: they set isRefused and raise
            /// onInvalidToken. A successful signIn or link clears isRefused again.
            /// </summary>
            public const string badLink = "The saved sign-in was refused; enter a new code to link again.";
            public const string badRegion = "The account does not belong to this region.";
        }
    }

    /// <summary>
    /// Labels are looked up by key in a plain dictionary, whose indexer throws KeyNotFoundException
    /// for a key not listed. Each setting has both a Prompt entry and a Hint entry.
    /// </summary>
    public static class Local
    {
        /// <summary>The platform base's own labels.</summary>
        public static readonly Dictionary<string, string> LanguageResource = new Dictionary<string, string>
        {
            ["debugPrompt"] = "Debug",
            ["debugHint"] = "Write the driver's trace to the log.",
            ["asLightsPrompt"] = "Switches as lights",
            ["asLightsHint"] = "Show switches and outlets as lights.",
            ["nativeSensorsPrompt"] = "Native sensors",
            ["nativeSensorsHint"] = "Show sensors with their own kind (contact, occupancy, water).",
        };
    }
}
