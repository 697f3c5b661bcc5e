/*
 * Drives a Platform end to end against an in-process AqaraCloudServer, with a fresh server and
 * Platform for each test that Dispose tears down. Helpers set options through setValue, run apply
 * for the opening or linking step, and read back per-field messages from Flagged. The server's log
 * lines are queued so tests can pull the emailed code and the issued token out of them. Paired
 * devices are looked up by ID, and Until polls for asynchronous effects such as push messages.
 * Every Platform shares one configuration store, so a token saved by one survives into a Platform
 * built later in the same test.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AqaraCloud;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Aqara.Platform;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform.Interfaces;
using Xunit;
using ApplyAction = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests
{
    /// <summary>The driver as a host runs it: Platform through the host stand-in, against the cloud stand-in in-process.</summary>
    public class PlatformTests : IDisposable
    {
        const string User = "user@example.com";
        /// <summary>
        /// Every line the server writes is appended here; SentCode and the token checks search from
        /// the end, so the latest code or token wins.
        /// </summary>
        readonly ConcurrentQueue<string> cloudLines = new ConcurrentQueue<string>();
        /// <summary>
        /// Collects each IPlatformExtension passed to deviceChanged, which lets a test confirm that
        /// a change made on the server was reported to the host.
        /// </summary>
        readonly ConcurrentQueue<IPlatformExtension> changes = new ConcurrentQueue<IPlatformExtension>();
        readonly AqaraCloudServer cloud;
        /// <summary>
        /// Shared by every Platform built in this test instance, which is how a token saved under
        /// the code key outlives a Platform that a test replaces.
        /// </summary>
        readonly DataDrivenConfigurationController store = new DataDrivenConfigurationController();
        /// <summary>
        /// Not readonly because one test disposes it and swaps in an eu-region Platform; Dispose
        /// then cleans up whichever Platform is current.
        /// </summary>
        Platform platform;

        public PlatformTests()
        {
            // Loads the device list from devices.json next to the test binaries; Output routes the
            // server's log lines into cloudLines.
            cloud = new AqaraCloudServer(Path.Combine(AppContext.BaseDirectory, "devices.json")) { Output = cloudLines.Enqueue };
            cloud.Start();
            platform = NewPlatform();
        }

        public void Dispose()
        {
            // The Platform is disposed before the server so that its shutdown, including the
            // offset commit checked in DisposeStopsTheClientAndCommitsTheConsumerOffsets, can
            // still reach the server.
            platform.Dispose();
            cloud.Dispose();
        }

        Platform NewPlatform(string user = User, string region = "us")
        {
            Platform p = new Platform(new DriverControllerCreationArgs(store, null), new DriverImplementationResources());
            // Set before any option is applied so that changes raised during linking are captured
            // too.
            p.deviceChanged = changes.Enqueue;
            // Each option goes through setValue as a host would; apiServer and pushServer point at
            // this test's running server.
            foreach (var (k, v) in new[] { ("appId", "app1"), ("keyId", "key1"), ("appKey", "secret1"), ("region", region),
                                           ("username", user), ("apiServer", cloud.ApiBase), ("pushServer", cloud.PushServer) })
                p.setValue(k, v);
            return p;
        }

        /// <summary>
        /// Opening validates the fields and requests a code; the password flag is returned because
        /// that field carries the outcome of the code request.
        /// </summary>
        string Open() { platform.apply(ApplyAction.Opening, Strings.application); return Flag("password"); }
        /// <summary>
        /// Linking exchanges the code and pairs devices; a null password flag means it succeeded.
        /// </summary>
        string Link() { platform.apply(ApplyAction.BeginningFeedbackLinkStep, Strings.application); return Flag("password"); }
        /// <summary>
        /// Returns null when the field carries no flag.
        /// </summary>
        string Flag(string name) => platform.Flagged.TryGetValue(name, out string m) ? m : null;
        /// <summary>
        /// Matches lines of the form "code for &lt;user&gt;: &lt;digits&gt;" and returns the digits
        /// of the last match; Last throws if no code was ever logged.
        /// </summary>
        string SentCode() => cloudLines.Select(l => Regex.Match(l, "^code for .*: (\\d+)$")).Last(m => m.Success).Groups[1].Value;

        void SignIn()
        {
            // Full success path: request a code, enter the code the server logged, then link and
            // assert that no password flag remains.
            Open();
            platform.setValue("password", SentCode());
            Assert.Null(Link());
        }

        /// <summary>
        /// Single throws if the ID is missing or duplicated; the as cast yields null instead of
        /// throwing when the wrapper is of another type.
        /// </summary>
        T Paired<T>(string id) where T : class => platform.Paired.Single(p => p.Device.ID == id) as T;

        static void Until(Func<bool> done)
        {
            // Polls up to 100 times at 50 ms, about five seconds, then checks once more so that a
            // timeout fails the test.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }

        [Fact]
        public void SetupFormDeclaresTheOptionsWithDefaultsBoundsAndRegions()
        {
            var options = platform.Options.Where(o => !o.Hidden).ToDictionary(o => o.Name);
            // The keys are compared in declaration order, so reordering the form's options breaks
            // this check.
            Assert.Equal(new[] { "appId", "keyId", "appKey", "region", "username", "password", "apiServer", "pushServer" },
                         options.Keys.Take(8));
            Assert.True(options["appId"].Required && options["username"].Required && !options["password"].Required);
            Assert.Equal("us", options["region"].Default);
            Assert.Contains("cn", options["region"].Items);
            // holdSeconds defaults to 30 and is bounded to 5..3600; the default goes through
            // Convert.ToInt64 so it can be compared with the long bounds.
            Assert.Equal((30L, 5L, 3600L), (Convert.ToInt64(options["holdSeconds"].Default), options["holdSeconds"].Min, options["holdSeconds"].Max));
        }

        [Fact]
        public void ApplyFlagsEveryMissingFieldAndAnAppTheCloudRefuses()
        {
            // A single space counts as missing just as an empty string does, and both fields are
            // flagged by the same apply.
            platform.setValue("appId", " ");
            platform.setValue("username", "");
            Open();
            Assert.Equal(new[] { "appId", "username" }, platform.Flagged.Keys.OrderBy(k => k));
            platform.setValue("appId", "app1");
            platform.setValue("username", User);
            // Once the fields are filled, the server rejects the wrong app key and the rejection
            // is reported against appKey.
            platform.setValue("appKey", "wrong");
            Open();
            Assert.Equal(Env.LanguageResource.appNotEnabled, Flag("appKey"));
        }

        [Fact]
        public void CodeIsRequestedOnceInTenMinutesAndBadUserAndNoNetworkAreToldApart()
        {
            Assert.EndsWith(Env.LanguageResource.emailSent, Open());
            // A second open inside the window reports the earlier request instead of sending
            // again, so the server logs only one code.
            Assert.EndsWith(Env.LanguageResource.previouslyFailed, Open());
            Assert.Single(cloudLines, l => l.StartsWith("code for"));

            platform.setValue("username", "nobody@example.com");
            Open();
            Assert.Equal(Env.LanguageResource.failedBadCred, Flag("username"));
            // Port 1 is unreachable, so the result is a no-network message on the password field
            // rather than a bad-credential flag on username.
            platform.setValue("apiServer", "http://127.0.0.1:1");
            Assert.Equal(Env.LanguageResource.failedNoNet, Open());
        }

        [Fact]
        public void SignInSavesTheTokenOnceAndAWrongCodeIsFlagged()
        {
            Open();
            // A malformed code is rejected on link and stays flagged on password.
            platform.setValue("password", "000000x");
            Assert.Equal(Env.LanguageResource.wrongLogin, Link());
            Assert.Equal(Env.LanguageResource.wrongLogin, Flag("password"));

            platform.setValue("password", SentCode());
            Assert.Null(Link());
            // The token is the last space-separated word of the server's latest token line, and
            // the saved code value must contain it.
            string token = cloudLines.Last(l => l.StartsWith("token for")).Split(' ').Last();
            Assert.Contains(token, store.getValue("code"));
            // Linking again with a token already saved must not fetch another one, so only one
            // token line exists.
            Link();
            Assert.Single(cloudLines, l => l.StartsWith("token for"));

            // With the server gone, linking with a new code reports a login error instead of a
            // wrong-code message.
            cloud.Dispose();
            platform.setValue("password", "123456");
            Assert.Equal(Env.LanguageResource.loginError, Link());
        }

        [Fact]
        public void LinkPairsEachDeviceWithItsWrapperAndRelinksOnlyAfterAChange()
        {
            SignIn();
            // Each device ID maps to its wrapper type; lumi.switch1 appears as per-channel entries
            // suffixed :e1 and :e2, for ten entries in all.
            Assert.IsType<CPLLCSDKPairedLight>(Paired<object>("lumi.light1"));
            Assert.IsType<CPLLCSDKPairedShade>(Paired<object>("lumi.curtain1"));
            Assert.IsType<CPLLCSDKPairedSwitch>(Paired<object>("lumi.switch1:e2"));
            Assert.IsType<CPLLCSDKPairedOutlet>(Paired<object>("lumi.plug1"));
            Assert.IsType<CPLLCSDKPairedSensor>(Paired<object>("lumi.weather1"));
            Assert.IsType<CPLLCSDKPairedButtonList>(Paired<object>("lumi.button1"));
            Assert.Equal(10, platform.Paired.Count());

            object light = Paired<object>("lumi.light1");
            // Relinking with unchanged settings keeps the same wrapper instances, while changing
            // the pushServer host forces the wrappers to be rebuilt.
            Link();
            Assert.Same(light, Paired<object>("lumi.light1"));
            platform.setValue("pushServer", cloud.PushServer.Replace("127.0.0.1", "localhost"));
            Link();
            Assert.NotSame(light, Paired<object>("lumi.light1"));
        }

        [Fact]
        public void HostCommandsReachTheCloudAndCloudChangesAndPressesComeBack()
        {
            SignIn();
            // level reaches the server asynchronously, and the server may log the value as 40 or
            // 40.0, so both forms are accepted before Level is polled.
            Paired<CPLLCSDKPairedLight>("lumi.light1").level(40);
            Until(() => cloudLines.Contains("lumi.light1 1 light brightness = 40.0") || cloudLines.Contains("lumi.light1 1 light brightness = 40"));
            Until(() => Paired<CPLLCSDKPairedLight>("lumi.light1").Level == 40);

            // A change made on the server arrives by push, sets On for channel e1 and is reported
            // through deviceChanged.
            Assert.Equal("ok", cloud.Command("set lumi.switch1 1 switch on_off true"));
            Until(() => Paired<CPLLCSDKPairedSwitch>("lumi.switch1:e1").On);
            Assert.Contains(changes, c => c.Device.ID == "lumi.switch1:e1");

            CPLLCSDKPairedButtonList buttons = Paired<CPLLCSDKPairedButtonList>("lumi.button1");
            cloud.Command("press lumi.button1 1 2");
            // The pushed press is awaited until Current is non-empty, and the selected entry must
            // then be Labels[1].
            Until(() => buttons.Current != string.Empty);
            Assert.Equal(buttons.Labels[1], buttons.Current);
        }

        [Fact]
        public void RefusedTokenIsClearedAndFlaggedAndWrongRegionIsFlagged()
        {
            SignIn();
            // The stored value has the form app:region:user:ticks; ticks from eleven minutes back
            // put the request outside the ten-minute window.
            store.setValue("token", $"app1:us:{User}:{DateTime.UtcNow.AddMinutes(-11).Ticks}"); // the code request is old
            // A second server instance never issued this token, so it refuses it.
            using (AqaraCloudServer other = new AqaraCloudServer(Path.Combine(AppContext.BaseDirectory, "devices.json")))
            {
                other.Start();
                platform.setValue("apiServer", other.ApiBase);
                // A refusal reports badLink and removes the token from the saved code value, so
                // the next link finds no client or code.
                Assert.Equal(Env.LanguageResource.badLink, Link());
                Assert.DoesNotContain(cloudLines.Last(l => l.StartsWith("token for")).Split(' ').Last(), store.getValue("code"));
                Assert.Equal(Env.LanguageResource.noClientOrCode, Link());
            }

            platform.Dispose();
            // Rebuilt with region eu, the open step flags region with badRegion.
            platform = NewPlatform(region: "eu");
            Open();
            Assert.Equal(Env.LanguageResource.badRegion, Flag("region"));
        }

        [Fact]
        public void DisposeStopsTheClientAndCommitsTheConsumerOffsets()
        {
            SignIn();
            cloud.Command("set lumi.switch1 1 switch on_off true");
            Until(() => Paired<CPLLCSDKPairedSwitch>("lumi.switch1:e1").On);
            // Queue index for the device: a hash of the ID with multiplier 31, masked non-negative
            // and taken mod 2, so 0 or 1.
            int queue = ("lumi.switch1".Aggregate(0, (h, c) => h * 31 + c) & int.MaxValue) % 2;
            platform.Dispose();
            // Dispose empties Paired at once, while the committed offset is polled because the
            // commit shows up on the server asynchronously.
            Assert.Empty(platform.Paired);
            Until(() => cloud.CommittedOffset("app1", "app1", queue) >= 1);
        }

        [Fact]
        public void InterlockListKeepsTheCurrentEntryUnlessMomentary()
        {
            SignIn();
            CPLLCSDKPairedButtonList buttons = Paired<CPLLCSDKPairedButtonList>("lumi.button1");
            // Pressing 0 selects the first label, an out-of-range 99 leaves it unchanged, and in
            // momentary mode a press leaves Current empty.
            buttons.pressedAtDevice(0);
            Assert.Equal(buttons.Labels[0], buttons.Current);
            buttons.pressedAtDevice(99);
            Assert.Equal(buttons.Labels[0], buttons.Current);
            buttons.setMode("momentary");
            buttons.pressedAtDevice(2);
            Assert.Equal(string.Empty, buttons.Current);
        }
    }
}
