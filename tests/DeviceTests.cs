/*
 * Tests device objects against an AqaraCloudServer running in-process. Each test instance starts
 * the server on free loopback ports, signs a client in with the six-digit code the server prints,
 * and links it, collecting the devices that Get looks up through onAdd. Writes clears the printed
 * lines, runs a setter, and reduces the "did endpoint function code = value" lines that Store
 * prints to a short list, which the tests compare with the values each trait's scale should give.
 * State builds a device state by hand for cases that devices.json lacks, reusing dids the server
 * knows so that it still finds a trait to store into. RGBtoHSVComputesHueAndSaturation and the
 * weather test make no cloud calls of their own.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AqaraCloud;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace Tests
{
    /// <summary>Device objects a link makes, writing to the in-process cloud stand-in, and the weather beans.</summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// The server calls Output from request tasks on the thread pool, so its lines go into a
        /// concurrent queue; the constructor and Writes scan them after the call that caused them
        /// returns.
        /// </summary>
        readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        readonly ConcurrentQueue<SOLNOTECBaseDevice> devices = new ConcurrentQueue<SOLNOTECBaseDevice>();
        readonly AqaraCloudServer cloud;
        readonly SOLNOTECAqara client;

        public DeviceTests()
        {
            // Both ports are left at 0, so Start picks free loopback ports and parallel runs don't
            // collide on fixed ones.
            cloud = new AqaraCloudServer(Path.Combine(AppContext.BaseDirectory, "devices.json")) { Output = lines.Enqueue };
            cloud.Start();
            // These credentials must match an enabled app in devices.json, and region must equal
            // the account's region there, or the server answers 100 or 109 instead of issuing a
            // code or token.
            client = new SOLNOTECAqara { appId = "app1", keyId = "key1", appKey = "secret1", region = "us",
                                         apiBase = cloud.ApiBase, pushServer = cloud.PushServer, onAdd = devices.Enqueue };
            Assert.True(client.requestCode("user@example.com"));
            // The server prints "code for <account>: <six digits>" when it issues a code; the last
            // matching line is taken, in case earlier ones are still queued.
            string code = lines.Select(l => Regex.Match(l, @"^code for .*: (\d+)$")).Last(m => m.Success).Groups[1].Value;
            Assert.True(client.signIn("user@example.com", code));
            Assert.True(client.link(false, () => true));
        }

        public void Dispose() { client.Dispose(); cloud.Dispose(); }

        /// <summary>
        /// Single throws when no device of type T has the id, or when more than one does, so a
        /// changed devices.json fails here rather than testing the wrong device.
        /// </summary>
        T Get<T>(string id) where T : SOLNOTECBaseDevice => devices.OfType<T>().Single(d => d.ID == id);

        // What the stand-in stored while a ran: "code=value, ...", led by "did endpoint" when not d's.
        string Writes(IAqaraDevice d, Action a)
        {
            // Draining first leaves only lines printed during a; the server prints inside the
            // request, before it replies, so a write that waits for its reply has its line queued
            // by the time a returns.
            while (lines.TryDequeue(out _)) { }
            a();
            // The function is dropped from each line; a line for another did or endpoint keeps
            // "did endpoint " in front, and each value goes through AqaraState.text before the
            // parts are joined with ", ".
            return string.Join(", ", lines.Select(l => Regex.Match(l, @"^(\S+ \d+) \S+ (\S+) = (.*)$")).Where(m => m.Success)
                .Select(m => (m.Groups[1].Value == d.DeviceId + " " + d.Endpoint ? "" : m.Groups[1].Value + " ")
                    + m.Groups[2].Value + "=" + AqaraState.text(JToken.Parse(m.Groups[3].Value))));
        }

        // A state with traits on endpoint 1, built as SOLNOTECAqara.link builds one.
        static AqaraState State(string did, string model, string function, string traits)
        {
            // The single quotes and unquoted names depend on Newtonsoft's lenient JSON parsing;
            // traits is spliced in as raw JSON text.
            JObject o = JObject.Parse($"{{did:'{did}',model:'{model}',endpoints:[{{endpoint:1,functions:[{{function:'{function}',traits:{traits}}}]}}]}}");
            AqaraState s = AqaraState.parse(o);
            s.Traits = AqaraState.traitsOf(o);
            // Only traits given a value are set, on endpoint 1 under the given function; a trait
            // without one, like the shade's curtain_operation below, stays unset.
            foreach (JObject t in o.SelectTokens("endpoints[0].functions[0].traits[*]"))
                if (t["value"] != null) s.set(1, function, (string)t["code"], t["value"]);
            return s;
        }

        [Fact]
        public void LightsWriteOnOffLevelTemperatureAndColourInEachTraitsScale()
        {
            AqaraLight cct = Get<AqaraLight>("lumi.light1"), rgb = Get<AqaraLight>("lumi.light2");
            // mired 153..370 holding 250, level 80 of 100
            Assert.Equal((4000L, 2703L, 6536L, 0.8), (cct.T, cct.cct.min, cct.cct.max, cct.I));
            cct.T = 5000;
            // 1,000,000/5000 = 200 mired, which lies inside 153..370.
            Assert.Equal("color_temperature=200", Writes(cct, cct.setT));
            cct.T = 10000; // clamped to 6536 K, 153 mired
            Assert.Equal("color_temperature=153", Writes(cct, cct.setT));
            cct.I = 0.5; // already on: the level alone
            Assert.Equal("brightness=50", Writes(cct, cct.setI));
            cct.I = 0;
            // Zero sends only the off switch, not a level of 0.
            Assert.Equal("light_on=False", Writes(cct, cct.setI));
            Assert.Equal("", Writes(cct, cct.setRGB)); // not a colour light

            // kelvin 2700..6500, off, level 127 of 254, hue 120 of 360, saturation 50 of 100
            Assert.Equal((0.0, 1 / 3.0, 0.5), (rgb.I, rgb.H, rgb.S));
            rgb.T = 3000;
            // This light's temperature trait is in kelvin (2700..6500), so 3000 is written without
            // conversion.
            Assert.Equal("color_temperature=3000", Writes(rgb, rgb.setT));
            rgb.I = 0.5; // off: level first, then on
            // 0.5 × 254 = 127.
            Assert.Equal("brightness=127, light_on=True", Writes(rgb, rgb.setI));
            rgb.H = 0.25; rgb.S = 0.4; rgb.I = 1;
            // 0.25 × 360 = 90 and 0.4 × 100 = 40; the full level is 254, and the four values go
            // out in the order hue, saturation, level, on.
            Assert.Equal("hue=90, saturation=40, brightness=254, light_on=True", Writes(rgb, rgb.setHSV));
            rgb.R = 0; rgb.G = 0; rgb.B = 255; rgb.I = 0; // blue, without a level
            // Pure blue has hue 240 and full saturation; the zero set just before keeps both the
            // level and the on switch out of the writes.
            Assert.Equal("hue=240, saturation=100", Writes(rgb, rgb.setRGB));
        }

        [Theory]
        [InlineData(255, 128, 0, 30.1, 1)]     // red highest
        [InlineData(255, 0, 128, 329.9, 1)]    // a negative hue wraps
        [InlineData(64, 128, 128, 180, 0.5)]   // green highest, half saturated
        [InlineData(128, 128, 128, 0, 0)]      // grey: no hue
        public void RGBtoHSVComputesHueAndSaturation(long r, long g, long b, double degrees, double s)
        {
            // H and S start at 0.9, so the grey case shows that both are overwritten with 0 and
            // not left as they were.
            var light = new SOLNOTECLightDevice { R = r, G = g, B = b, H = 0.9, S = 0.9 };
            SOLNOTECLightDevice.RGBtoHSV(light);
            // The expected hues follow the usual formula: (255,128,0) gives 60 × 128/255 ≈ 30.1;
            // (255,0,128) gives 60 × −128/255 ≈ −30.1, plus 360 = 329.9; (64,128,128) gives 60 ×
            // (2 + 64/64) = 180, with saturation (128 − 64)/128 = 0.5.
            Assert.Equal(degrees, light.H * 360, 1);
            Assert.Equal(s, light.S, 3);
        }

        [Fact]
        public void CoversOpenCloseStopAndPositionWithAndWithoutAPositionTraitAndInverted()
        {
            AqaraCover c = Get<AqaraCover>("lumi.curtain1");
            Assert.Equal((SOLNOTECCoverCat.curtain, SOLNOTECMoveState.closed, 0.0, true), (c.Category, c.state, c.position, c.hasPosition));
            Assert.Equal("curtain_operation=0", Writes(c, c.setOpen));
            Assert.Equal("curtain_operation=1", Writes(c, c.setClose));
            Assert.Equal("curtain_operation=2", Writes(c, c.setStop));
            // 0.456 is written as the rounded percentage 46.
            Assert.Equal("current_position=46", Writes(c, () => c.setPosition(0.456)));
            client.invertPosition = true; // the stored 0 now reads as open
            c.update();
            Assert.Equal((1.0, SOLNOTECMoveState.open), (c.position, c.state));
            // Inverted, 0.3 becomes 100 − 30 = 70.
            Assert.Equal("current_position=70", Writes(c, () => c.setPosition(0.3)));
            client.invertPosition = false;

            // a read-only position: positions go to the nearest end; "pause" is the stop value
            var shade = new AqaraCover(client, State("lumi.curtain1", "lumi.shade.s1", "curtain", @"[{code:'current_position',value:40},
                {code:'curtain_operation',spec:{writable:true,enums:[{value:'0',name:'Open'},{value:'1',name:'Close'},{value:'3',name:'Pause'}]}}]"), 1, false);
            // Position 40 reads as 0.4; the expected stopped state and false hasPosition come from
            // a position trait given with no writable spec.
            Assert.Equal((SOLNOTECCoverCat.rollershade, SOLNOTECMoveState.stopped, 0.4, false), (shade.Category, shade.state, shade.position, shade.hasPosition));
            // 0.7 is nearer the open end and 0.2 nearer the closed one, so each becomes a command
            // carrying the enum's Open or Close value.
            Assert.Equal("curtain_operation=0", Writes(shade, () => shade.setPosition(0.7)));
            Assert.Equal("curtain_operation=1", Writes(shade, () => shade.setPosition(0.2)));
            Assert.Equal("curtain_operation=3", Writes(shade, shade.setStop));

            // two curtains on one device: each moves through its own endpoint's command trait
            JObject two = JObject.Parse(@"{did:'lumi.curtain1',model:'lumi.curtain.c2',endpoints:[
                {endpoint:2,functions:[{function:'curtain',traits:[{code:'current_position',spec:{}},{code:'curtain_operation',spec:{writable:true,enums:[{value:'5',name:'Open'}]}}]}]},
                {endpoint:1,functions:[{function:'curtain',traits:[{code:'current_position',spec:{}},{code:'curtain_operation',spec:{writable:true,enums:[{value:'0',name:'Open'}]}}]}]}]}");
            AqaraState twoState = AqaraState.parse(two);
            twoState.Traits = AqaraState.traitsOf(two);
            var first = new AqaraCover(client, twoState, 1, true);
            // Endpoint 2 is listed first, with Open = 5; the expected 0 is endpoint 1's Open
            // value, so the command must come from the cover's own endpoint and not from the first
            // match on the device.
            Assert.Equal("curtain_operation=0", Writes(first, first.setOpen));
        }

        [Fact]
        public void RelaysSwitchOnAndOffAndAReadOnlyOneSendsNothing()
        {
            AqaraRelay left = Get<AqaraRelay>("lumi.switch1:e1"), right = Get<AqaraRelay>("lumi.switch1:e2"), plug = Get<AqaraRelay>("lumi.plug1");
            Assert.Equal(("Wall Switch: Right", SOLNOTECSwitchCat.switch_, true), (right.Name, right.Category, right.isOn));
            Assert.Equal((SOLNOTECSwitchCat.outlet, false), (plug.Category, left.isOn));
            Assert.Equal((SOLNOTECMoveState.open, SOLNOTECMoveState.closed), (left.state, right.state)); // on is closed, as setClose writes
            Assert.Equal("on_off=True", Writes(left, left.setClose));
            Assert.Equal("on_off=False", Writes(right, right.setOpen));
            // The on_off trait comes with no spec, and the test expects that to make the relay
            // read-only; the line below expects neither setter to store anything.
            var fixedOne = new AqaraRelay(client, State("lumi.switch1", "lumi.switch.n1", "switch", "[{code:'on_off',value:true}]"), 1, false);
            Assert.True(fixedOne.isReadOnly && fixedOne.isOn);
            Assert.Equal("", Writes(fixedOne, () => { fixedOne.setClose(); fixedOne.setOpen(); }));
        }

        [Fact]
        public void SensorsTakeTheirKindAndConvertTheirReadings()
        {
            AqaraSensor motion = Get<AqaraSensor>("lumi.motion1"), climate = Get<AqaraSensor>("lumi.weather1"), meter = Get<AqaraSensor>("lumi.plug1:sensor");
            Assert.Equal(("motion", 1, false, 120L, 90L, false), (motion.Kind, motion.Endpoint, motion.isOn, motion.lightLevel, motion.batteryLevel, motion.hasTemperature));
            // Setting motion_state in the state and calling update turns the sensor on without any
            // cloud call.
            motion.State.set(1, "sensor", "motion_state", true);
            motion.update();
            Assert.True(motion.isOn);
            // hundredths of a degree and of a percent, pascals
            Assert.Equal((23.5, 46L, 1013.25, 75L, null), (climate.temperature, climate.humidity, climate.pressure, climate.batteryLevel, climate.Kind));
            Assert.Equal(("Plug: Readings", 12.5, 3.4, 230.1, 0.06), (meter.Name, meter.powerMeter.power, meter.powerMeter.energy, meter.powerMeter.voltage, meter.powerMeter.amperage));
            // a battery out of 200 and kilopascals
            var made = new AqaraSensor(client, State("lumi.made1", "lumi.sensor.x", "sensor", "[{code:'battery',spec:{max:200},value:150},{code:'pressure',value:101.3}]"), false);
            // 150 of a maximum of 200 is 75 percent, and 101.3 kilopascals × 10 gives 1013;
            // rounding to six places absorbs the floating-point error of that multiplication.
            Assert.Equal((75L, 1013.0), (made.batteryLevel, Math.Round(made.pressure, 6)));
        }

        [Fact] // the orientation hold
        public void AnOrientationSensorHoldsADetectionForAtLeastFiveSeconds()
        {
            // holdSeconds is set to 1, yet the range below requires about five seconds, so a
            // shorter hold setting must still give at least five.
            client.holdSeconds = 1;
            var tilt = new AqaraSensor(client, State("lumi.vibration1", "lumi.vibration.v1", "sensor", "[{code:'3.51.85',value:0}]"), false);
            var watch = Stopwatch.StartNew();
            tilt.motion();
            tilt.motion(); // the second hold replaces the first
            tilt.update(); // the value is not a detection
            Assert.True(tilt.isOn);
            var shown = new CPLLCSDKPairedBinarySensor(null, tilt, null, "Tilted", "Tilt"); // the host's wrapper, refreshed as Platform does
            // onUpdate refreshes the wrapper whenever tilt changes, so Detected follows the end of
            // the hold.
            client.onUpdate = d => { if (d == tilt) shown.refresh(); };
            // Polls every 50 ms and gives up after 10 s, so a hold that never ends fails the
            // assertions instead of hanging the test.
            while (shown.Detected && watch.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(50);
            Assert.False(tilt.isOn || shown.Detected);
            // A one-second hold fails the 4.9 s lower bound, and two five-second holds back to
            // back would pass the 8 s upper bound.
            Assert.InRange(watch.Elapsed.TotalSeconds, 4.9, 8);
        }

        [Fact]
        public void WeatherBeansWriteTheirLogLines()
        {
            // The invariant culture fixes the decimal point in the expected strings; the alert's
            // expected text formats start and end with that same culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var d = new SOLNOTECWeatherDevice { ID = "w1", Name = "Roof", hasTemperature = true, temperature = 21.5, hasHumidity = true, humidity = 60,
                hasWind = true, windSpeed = 3.2, windGust = 5.1, windDirection = 270, hasRain = true, isRaining = true, rainToday = 1.2,
                hasLightning = true, lightningCount = 2, lightningDistance = 3 };
            d.forecast.Add(new SOLNOTECWeatherForecast { date = new DateTime(2024, 5, 1, 14, 0, 0), conditions = "rain", high = 18.46, low = 9, precipChance = 40 });
            Assert.Equal("device: w1 \"Roof\" 21.5/60/3.2+5.1-270.0/True+1.2/2*3.0/1f", d.ToString());
            // With no has-flags set, each reading shows "?"; the text ends with the forecast count
            // and f, which is 1f above and 0f here.
            Assert.Equal("device: w1 \"Roof\" ?/?/?/?/?/0f", new SOLNOTECWeatherDevice { ID = "w1", Name = "Roof" }.ToString());
            // 18.46 appears rounded to one decimal as 18.5, and the low of 9 as 9.0.
            Assert.Equal("14:00:00 rain* 18.5/9.0 40%", d.forecast[0].ToString());
            DateTime start = new DateTime(2024, 5, 1, 6, 0, 0), end = start.AddHours(12);
            Assert.Equal($"Flood Watch (Moderate) {start} - {end}",
                new SOLNOTECWeatherAlert { eventName = "Flood Watch", severity = "Moderate", start = start, end = end }.ToString());
            // Only temperature is set, so the expected -1%, 0 and False are what ToString prints
            // for the other fields at their defaults.
            Assert.Equal("( s1 \"Pool\" temperature missing 24.5°/-1%|0|False )",
                new SOLNOTECWeatherSensor { id = "s1", name = "Pool", kind = SOLNOTECWeatherSensorKind.temperature, temperature = 24.5 }.ToString());
        }
    }
}
