/*
 * Collects the app keys, region, account login and hold time as configuration options, and hands
 * the client callbacks that route its errors, tokens, discovered devices and button presses back
 * here. Each apply loads the settings into the client and signs in with a new password. If no
 * token has been saved for this user it requests an emailed code, and otherwise it relinks only
 * when the settings or the link state call for it. Tokens and code markers are kept as saved
 * configuration values tied to the app ID, region and username. Discovered devices are wrapped by
 * their runtime type as paired lights, shades, button lists, sensors, switches or outlets. A lock
 * and the discarding flag stop apply work from overlapping or running once disposal has begun.
 */
using System;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Enums;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Aqara.Platform
{
    public class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Set by Dispose. It is checked under the lock before any apply work, and by the link's
        /// continue test, so that work stops once disposal starts.
        /// </summary>
        volatile bool discarding;
        /// <summary>
        /// Serializes aplSettings so two applies never swap the client's keys at the same time.
        /// </summary>
        readonly object locker = new object();
        readonly SOLNOTECAqara aqara = new SOLNOTECAqara();
        /// <summary>
        /// Fingerprint of the settings behind the last successful link. aplSettings skips relinking
        /// while it matches, and clearing it forces a new link on the next apply.
        /// </summary>
        volatile string linkedSettings = string.Empty;
        /// <summary>
        /// Source (appId:region:username) that storeToken saves tokens under, so it must be set
        /// before a sign-in or link can report a token.
        /// </summary>
        volatile string tokenSource = string.Empty;
        public Platform(DriverControllerCreationArgs args,
                        DriverImplementationResources resources)
                     : base(args, resources, host, Strings.host, Local.LanguageResource)
        {
            try
                {
                // Options and client callbacks are set up before applySettings is handed over,
                // because applying reads both.
                addOptions();
                establishLink();
                useApply(applySettings);
                }
            catch (Exception ex)
                {
                // A failure during construction is reported rather than thrown.
                onException(Strings.topErr, ex);
                }
        }
        /// <summary>
        /// The first entry is the list's default, and aplSettings lowercases whatever value is
        /// chosen.
        /// </summary>
        static readonly string[] regions = { "us", "eu", "cn", "kr", "ru", "sg" };
        static SOLNOTECBaseDevice host = new SOLNOTECBaseDevice{
            Name = Env.LanguageResource.hostName,
            URL  = Env.LanguageResource.hostURL};
        public override void Dispose()
            {
            onConsole?.Invoke("Platform.Dispose");
            // Set before the client is disposed, so an apply that takes the lock afterwards
            // returns at once.
            discarding = true;
            aqara.Dispose();
            base.Dispose();
            }
        protected override void handleDebug()
            {
            onConsole?.Invoke("Platform.handleDebug");
            base.handleDebug();
            // Hands the current console callback to the client again after the base debug handling
            // runs.
            aqara.setConsole(onConsole);
            }
        /// <summary>
        /// Options are added in a fixed order: the application step with its key, ID, secret,
        /// region, username and password fields, then development-only server overrides, then
        /// hidden saved slots, device groups and the hold time.
        /// </summary>
        void addOptions()
            {
            onConsole?.Invoke("Platform.addOptions");
            beginPlatform(false);
            gnp().addStep(Strings.application);
            gnp().addString(Strings.appIDName,
                            Strings.appIDPopup,
                            Strings.appIDPrompt,
                            string.Empty,
                            true,
                            false);
            gnp().addString(Strings.keyIDName,
                            Strings.keyIDPopup,
                            Strings.keyIDPrompt,
                            string.Empty,
                            true,
                            false);
            gnp().addString(Strings.appSecName,
                            Strings.appSecPopup,
                            Strings.appSecPrompt,
                            string.Empty,
                            true,
                            false);
            gnp().addList  (Strings.regionName,
                            Strings.regionPopup,
                            Strings.regionLabel,
                            regions[0],
                            regions,
                            true);
            gnp().addString(Strings.username,
                            Strings.usernameText,
                            Strings.usernamePrompt,
                            string.Empty,
                            true,
                            false);
            gnp().addString(Strings.passwdName,
                            Strings.passwdHint,
                            Strings.passwdPrompt,
                            string.Empty,
                            false,
                            false);
            // The server override fields exist only in development builds, and aplSettings also
            // reads them only then, using empty values otherwise.
            if  (SOLNOTECLicenseFiles.isDevelopment())
                {
                gnp().addString(Strings.apiServer,
                                Strings.apiHint,
                                Strings.apiPrompt,
                                string.Empty,
                                false,
                                false);
                gnp().addString(Strings.pushServer,
                                Strings.pushHint,
                                Strings.pushPrompt,
                                string.Empty,
                                false,
                                false);
                }
            // Hidden slots: tokens per source (storeToken, savedToken), the last password tried
            // (aplLogin), and the code-request marker (beginLink).
            gnp().addSaved(Strings.tokens,      string.Empty);
            gnp().addSaved(Strings.lastCode,    string.Empty);
            gnp().addSaved(Strings.codeRequest, string.Empty);
            establishSOLNOTEC();
            gnp().addAsLights();
            gnp().addNativeSensors();
            // Hold time uses 30 as its initial value, which matches applySettings' fallback when
            // the option is absent, with 5 and 3600 as its bounds.
            gnp().addNumber(Strings.holdName,
                            Strings.holdHint,
                            Strings.holdPrompt,
                            30,
                            5,
                            3600,
                            true,
                            false);
            endPlatform();
            }
        void establishLink()
            {
            onConsole?.Invoke("Platform.establishLink");
            // Every client event is routed to a handler on this platform, so the client never
            // touches configuration directly.
            aqara.onException    = onException;
            aqara.onError        = doError;
            aqara.onInvalidToken = doInvalidToken;
            aqara.onInvalidIP    = doIncorrectIP;
            aqara.onToken        = doNewToken;
            aqara.onBegin        = linkBegun;
            aqara.onAdd          = doAdd;
            aqara.onUpdate       = onUpdate;
            aqara.onEnd          = linkEnded;
            aqara.onPressed      = doPressed;
            aqara.setConsole(onConsole);
            }
        /// <summary>
        /// Runs on every apply action. The hold time is refreshed each time, but login and linking
        /// run only when the application step opens or on a link step, and only while gnq() is
        /// empty.
        /// </summary>
        void applySettings(
                 DataDrivenConfigurationController.ApplyConfigurationAction action,
                 string                                                     step)
            {
            onConsole?.Invoke(string.Format("{0}.applySettings: {1} {2}",
                                            Strings.host,
                                            action,
                                            step));
            bool  startStep  = action == DataDrivenConfigurationController.ApplyConfigurationAction.BeginningFeedbackLinkStep;
            bool  clientStep = action == DataDrivenConfigurationController.ApplyConfigurationAction.Opening &&
                               step ==   Strings.application;
            aqara.holdSeconds   = gnl().ContainsKey(Strings.holdName)
                                ?                   (int)gnp().getLong(Strings.holdName)
                                :                                  30;
            if  (clientStep ||
                 isLinkStep(action, step))
                {
                if  (gnq().Count == 0)
                     aplSettings(startStep, clientStep);
                }
            }
        /// <summary>
        /// Returns the trimmed string, or empty when the key is absent or its value is null, so
        /// whitespace-only input counts as missing.
        /// </summary>
        string getOption(string key)
            {
            onConsole?.Invoke("Platform.getOption: " + key);
            return          gnl().ContainsKey(key)
                 ? (       gnp().getString(key) ?? string.Empty).Trim()
                 :          string.Empty;
            }
        /// <summary>
        /// Order of work: snapshot the keys, load the options, check the required fields, check the
        /// app, sign in with any new password, then either request a code (no saved token) or
        /// relink when needed.
        /// </summary>
        void aplSettings(bool starting,
                         bool client)
            {
            onConsole?.Invoke(string.Format("{0}.aplSettings: {1} {2}",
                                            Strings.host,
                                            starting,
                                            client));
            bool usedKeys = false;
            try
                {
                lock  (locker)
                      { if  (discarding) return;
                        // Snapshot of the previous keys. The finally block restores it unless the
                        // new keys were actually used for a sign-in or link attempt.
                        string[]  copy = { aqara.appId,
                                           aqara.keyId,
                                           aqara.appKey,
                                           aqara.region};
                        try
                            {
                            aqara.appId      =       getOption(Strings.appIDName);
                            aqara.keyId      =       getOption(Strings.keyIDName);
                            aqara.appKey     =       getOption(Strings.appSecName);
                            aqara.region     =       getOption(Strings.regionName).ToLowerInvariant();
                            bool   developer =        SOLNOTECLicenseFiles.isDevelopment();
                            aqara.apiBase    = developer
                                             ?        getOption(Strings.apiServer)
                                             :                  string.Empty;
                            string push      = developer
                                             ?        getOption(Strings.pushServer)
                                             :                  string.Empty;
                            // An empty push override is passed to the client as null.
                            aqara.pushServer =        push != string.Empty ? push : null;
                            string username  =        getOption(Strings.username);
                            // Every missing required field is flagged, not just the first one, and
                            // then the apply stops, leaving the old keys restored.
                            if  (aqara.appId    == string.Empty ||
                                 aqara.keyId    == string.Empty ||
                                 aqara.appKey   == string.Empty ||
                                 username       == string.Empty)
                                {
                                if  (aqara.appId == string.Empty)
                                     invalidOption(Strings.appIDName,
                                                   Env.LanguageResource.appIDInvalid);
                                if  (aqara.keyId == string.Empty)
                                     invalidOption(Strings.keyIDName,
                                                   Env.LanguageResource.keyIDInvalid);
                                if  (aqara.appKey == string.Empty)
                                     invalidOption(Strings.appSecName,
                                                   Env.LanguageResource.appSecInvalid);
                                if  (username == string.Empty)
                                     invalidOption(Strings.username,
                                                   Env.LanguageResource.usernameInvalid);
                                return;
                                }
                            // Only an explicit false counts as the app not being enabled. A null
                            // answer lets the apply continue.
                            bool? enabled = aqara.checkLogin();
                            if  (enabled == false)
                                {
                                invalidOption(Strings.appSecName,
                                              Env.LanguageResource.appNotEnabled);
                                return;
                                }
                            bool signIn;
                            // False means a sign-in failure was already reported. True with signIn
                            // false means no new password was entered.
                            if  (!aplLogin(username, out signIn))
                                 return;
                            usedKeys    = signIn;
                            // An empty result means no token is saved for this app, region and
                            // user, so an emailed code is requested instead of linking.
                            string token = savedToken(username);
                            if  (token == string.Empty)
                                {
                                 beginLink(username, client);
                                 return;
                                }
                            // Joins every setting that affects the link. For example, app A, key
                            // K, secret S, region us, user u and no overrides give "A:K:S:us:u::".
                            string key   = aqara.appId   + ":" +
                                           aqara.keyId   + ":" +
                                           aqara.appKey  + ":" +
                                           aqara.region  + ":" +
                                           username      + ":" +
                                           aqara.apiBase + ":" +
                                           push;
                            // Relinking is skipped only when there was no fresh sign-in, the
                            // fingerprint is unchanged, and the client reports being linked and
                            // not refused.
                            if  (!signIn       &&
                                  key     == linkedSettings &&
                                  aqara.isLinked       &&
                                 !aqara.isRefused      )
                                 return;
                            // Cleared before linking, so a failed or interrupted link leaves no
                            // match and the next apply tries again.
                            linkedSettings             = string.Empty;
                            usedKeys                   = true;
                            tokenSource                = sourceId(username);
                            // The continue test stops the link once disposal begins, and the
                            // fingerprint is stored only after a successful link with no disposal
                            // started.
                            if  (runLink(true, ()=> !discarding) && !discarding)
                                 linkedSettings        = key;
                            }
                        finally
                            { if  (!usedKeys)
                                  { aqara.appId   = copy[0];
                                    // Restores the rest of the snapshot, so an aborted apply
                                    // leaves the client with the keys it had before.
                                    aqara.keyId   = copy[1];
                                    aqara.appKey  = copy[2];
                                    aqara.region  = copy[3];
                                  }
                            }
                      }
                }
            catch (Exception ex)
                {
                // Any failure while applying is reported instead of escaping the apply handler.
                onException(Strings.applyError, ex);
                }
            }
        /// <summary>
        /// Signs in only when a password is entered and differs from the last one tried, so
        /// re-applying the same password does not sign in again.
        /// </summary>
        bool aplLogin(string username,
                      out  bool signedIn)
            {
            onConsole?.Invoke("Platform.aplLogin: " + username);
            signedIn          = false;
            string   pw       =  getOption(Strings.passwdName);
            if      (pw == string.Empty ||
                     pw == savedValue(Strings.lastCode))
                     return true;
            // The password is remembered before signing in, so a rejected password is not retried
            // on the next apply.
            savedValue(Strings.lastCode, pw);
            string prevSource = tokenSource;
            // Pointing tokenSource at this user before signIn makes any token reported during
            // sign-in save under this user. It is restored unless sign-in succeeds.
            tokenSource       = sourceId(username);
            bool?  authenticated;
            if     ((authenticated = aqara.signIn(username, pw)) != true)
                    tokenSource = prevSource;
            if     (authenticated  == false)
                    {
                    invalidOption(Strings.passwdName,
                                  Env.LanguageResource.wrongLogin);
                    return false;
                    }
            if   (!   authenticated.HasValue)
                    {
                    // A null result means no answer was received, so the remembered password is
                    // cleared to allow a retry on the next apply.
                    savedValue(Strings.lastCode,
                              string.Empty);
                    invalidOption(Strings.passwdName,
                                  Env.LanguageResource.loginError);
                    return false;
                    }
            signedIn          = true;
            // After a successful sign-in, the marker is reset to the source plus ":0" unless it
            // already starts with the source and a colon. For example, source "A:us:u" gives
            // "A:us:u:0".
            if    (!savedValue(Strings.codeRequest).StartsWith(sourceId(username) + ":",
                              StringComparison.OrdinalIgnoreCase))
                    savedValue         (Strings.codeRequest,
                                       sourceId(username) + ":0");
            return true;
            }
        /// <summary>
        /// Reads the marker as source, ':', ticks. It is "skipping" when the part before the last
        /// ':' equals this source, and "recent" when the ticks after it are less than ten minutes
        /// old.
        /// </summary>
        void beginLink(string username,
                       bool   client)
            {
            onConsole?.Invoke(string.Format("{0}.beginLink {1} {2}",
                                            Strings.host,
                                            username,
                                            client));
            string previous   = savedValue(Strings.codeRequest);
                   int    colon    = previous.LastIndexOf(':');
            bool   skipping         = colon    >  0  &&
                                      previous.Substring(0, colon).Equals(sourceId(username), StringComparison.OrdinalIgnoreCase);
            long   ticks;
            bool   recent            = skipping &&
                               long.TryParse(                  previous.Substring(colon + 1), out ticks) &&
                                      DateTime.UtcNow -  new   DateTime(ticks,                        DateTimeKind.Utc) < TimeSpan.FromMinutes(10);
            // Same source, not opening the application step, and not recent: the user is asked to
            // open the step or enter the code rather than getting a new email.
            if (          skipping && !client && !recent)
                         {
                          invalidOption(Strings.passwdName,
                                        Env.LanguageResource.noClientOrCode);
                          return;
                         }
            // A request made in the last ten minutes is not repeated, and the user is shown the
            // earlier-failure message instead.
            if (recent)
                         {
                          invalidOption(Strings.passwdName,
                                        Strings.codePrefix + username + Env.LanguageResource.previouslyFailed);
                          return;
                         }
                  bool? success;
            // On success the marker stores the current ticks and the user is told an email was
            // sent. A false answer flags the username, and a null answer flags the network.
            if   ((success = aqara.requestCode(username)) == true)
                         {
                          savedValue(Strings.codeRequest,
                                    string.Format("{0}:{1}",
                                                  sourceId(username),
                                                  DateTime.UtcNow.Ticks));
                          invalidOption(Strings.passwdName,
                                        Strings.codePrefix + username + Env.LanguageResource.emailSent);
                          return;
                         }
            if  (            success.HasValue)
                         invalidOption(Strings.username,
                                       Env.LanguageResource.failedBadCred);
            else         invalidOption(Strings.passwdName,
                                       Env.LanguageResource.failedNoNet);
            }
        /// <summary>
        /// When the app check answers false, the handler returns without clearing anything.
        /// Otherwise it clears the saved token for tokenSource and flags the link.
        /// </summary>
        void doInvalidToken()
            {
            onConsole?.Invoke("Platform.doInvalidToken");
            bool? check = aqara.checkLogin();
            if  (          check == false)
                         return;
            storeToken(string.Empty);
            applyLater(() => { incorrectAppLink();
                             }, null);
            }
        /// <summary>
        /// Runs the action only on the apply thread. Elsewhere it clears linkedSettings so the next
        /// apply relinks, and shows fail when one is given, so a null fail only forces the relink.
        /// </summary>
        void applyLater(Action action,
                        string fail)
            {
            onConsole?.Invoke("Platform.applyLater: " + fail);
            if (isApplyThread)  action();
            else  { linkedSettings = string.Empty;
                    if  (fail !=     null   )
                        onError(                fail);
                  }
            }
        void doNewToken(string key)
            {
            onConsole?.Invoke("Platform.doNewToken");
            storeToken(key);
            }
        /// <summary>
        /// Saves under the tokens slot for the current tokenSource, so whichever source was set
        /// last receives the token.
        /// </summary>
        void storeToken(string newToken)
            {
            onConsole?.Invoke("Platform.storeToken");
            gnp().storeSavedLaterFor(Strings.tokens,
                                     tokenSource,
                                     newToken,
                                     ConfigurationController);
            }
        /// <summary>
        /// Hands the client the newest saved token for tokenSource and runs the link.
        /// </summary>
        bool runLink(bool push, Func<bool> proceed)
            {
            onConsole?.Invoke("Platform.runLink " + tokenSource);
            aqara.token = gnp().getSavedNewestFor(Strings.tokens, tokenSource);
            return aqara.link(push, proceed);
            }
        string sourceId(string username)
            {
            onConsole?.Invoke("Platform.sourceId " + username);
            return aqara.appId + ":"
                + aqara.region + ":" + username;
            }
        /// <summary>
        /// The newest saved token for this user's source, or whatever getSavedNewestFor returns
        /// when none is stored.
        /// </summary>
        string savedToken(string username)
            {
            onConsole?.Invoke("Platform.savedToken");
            return gnp().getSavedNewestFor(Strings.tokens, sourceId(username));
            }
        string savedValue(string key)
            {
            onConsole?.Invoke("Platform.savedValue " + key);
            // A null read is turned into an empty string.
            return gnp().getSaved <string>(key, string.Empty)
                                ?? string.Empty;
            }
        void savedValue(string key,
                       string value)
            {
            onConsole?.Invoke("Platform.savedValue " + key);
            try
                {
                // A null value is saved as empty, and a failed save is reported rather than
                // thrown.
                gnp().storeSaved<string>(key, value ?? string.Empty,
                                              ConfigurationController);
                }
            catch  (           Exception   ex)
                {
                onException("Platform.savedValue " + key, ex);
                }
            }
        void doAdd(SOLNOTECBaseDevice device)
            {
            onConsole?.Invoke("Platform.doAdd(" + device.ID + ", " + device.Name + ", " + device.GetType().Name);
            try      {
                     // pairDevice is given a factory, so the wrapper is created from newDevice.
                     // Any failure while pairing is reported.
                     pairDevice(device, () => newDevice(device));
                     }
            catch   (Exception ex)
                     {
                     onException("doAdd", ex);
                     }
            }
        IPlatformExtension newDevice(SOLNOTECBaseDevice v)
            {
            onConsole?.Invoke("Platform.newDevice " + v.ID);
            // Chooses the wrapper by the device's runtime type, and an unknown type gives null.
            switch (v)
            {
                case AqaraLight          l  : return new CPLLCSDKPairedLight        (this, l, gng());
                case AqaraCover          c  : return new CPLLCSDKPairedShade        (this, c, gng(), true, c.hasPosition);
                // Button names label the list, the device name becomes its title, and saved state
                // is turned off.
                case AqaraButtons        b  : return new CPLLCSDKPairedButtonList   (this, b, Strings.pressed, null, null, 20, gng(), nameList(b))
                                                     {Settings = {useSaveState = false, uiTitle = b.Name}};
                case AqaraSensor         r  :
                    // Sensor kinds: contact maps to contact closure, motion and occupancy to
                    // occupancy, leak to water, lux and tilt to labelled binary sensors, and
                    // anything else to none.
                    switch (r.Kind)
                    {
                        case Env.contact:  return new CPLLCSDKPairedSensor         (this, r, gng(), SOLNOTECSensorKind.contactClosure);
                        case Env.motion:
                        case Env.occupancy:return new CPLLCSDKPairedSensor         (this, r, gng(), SOLNOTECSensorKind.occupancy);
                        case Env.leak:     return new CPLLCSDKPairedSensor         (this, r, gng(), SOLNOTECSensorKind.water);
                        case Env.lux:      return new CPLLCSDKPairedBinarySensor   (this, r, gng(), Strings.lux, Strings.luxHint);
                        case Env.tilt:     return new CPLLCSDKPairedBinarySensor   (this, r, gng(), Strings.angle, Strings.angleHint);
                        default:           return new CPLLCSDKPairedSensor         (this, r, gng(), SOLNOTECSensorKind.none);
                        }
                // Relays in the outlet category become outlets, and every other relay becomes a
                // switch.
                case AqaraRelay          w  : if  (w.Category == SOLNOTECSwitchCat.outlet)
                                         return new CPLLCSDKPairedOutlet       (this, w, gng());
                                         else
                                         return new CPLLCSDKPairedSwitch       (this, w, gng());
                default:
                                              return null;
            }
            }
        System.Collections.Generic.List<string[]> nameList(AqaraButtons v)
            {
            onConsole?.Invoke("Platform.nameList " + v.ID);
            // Each button name is paired with itself. For example, "Left" becomes ["Left",
            // "Left"].
            return v.Names()
                    .Select (name => new[]{ name, name}).ToList();
            }
        protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
            {
            onConsole?.Invoke("Platform.pairAgain " + device.ID);
            // Re-pairing ignores the old wrapper and builds a new one through the same factory.
            return newDevice(device);
            }
        void doError(string uiString)
            {
            onError(uiString);
            }
        void doIncorrectIP()
            {
            // On the apply thread the region is flagged. Elsewhere linkedSettings is cleared and
            // the explained error is shown.
            applyLater(() => { incorrectIP(); }, Strings.incorrectIPExplained);
            }
        void incorrectIP()
            {
            invalidOption(Strings.regionName, Env.LanguageResource.badRegion);
            }
        void doPressed(AqaraButtons buttons, int button)
            {
            (pairedDevice(buttons) as
             CPLLCSDKPairedButtonList)?.pressedAtDevice(button);
            }
        void incorrectAppLink()
            {
            // Flags the password field so the user re-enters login details and the link can be
            // rebuilt.
            invalidOption(Strings.passwdName, Env.LanguageResource.badLink);
            }
        }
}
