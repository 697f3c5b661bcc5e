/*
 * The wrappers that pair the driver's devices with the host: host commands go to the device's set
 * methods, and refresh copies the device's state to the values the host shows.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Enums;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>The shared part of the wrappers of single devices.</summary>
    public abstract class CPLLCSDKPairedDevice<T> : IPlatformExtension where T : SOLNOTECBaseDevice
    {
        /// <summary>
        /// The platform that owns the wrapper. log writes through its console, which is null while
        /// debug is off, so log then writes nothing.
        /// </summary>
        protected readonly ICPLLCOwner owner;
        /// <summary>
        /// The driver device this wrapper mirrors. Commands set its fields and call its set
        /// methods, and copy reads its fields back.
        /// </summary>
        protected readonly T device;
        /// <summary>
        /// The groups given at pairing. The platform's gng builds a new object on each call, so
        /// Kind follows the options as they were read when this object was built.
        /// </summary>
        public readonly CPLLCSDKGroups Groups;

        /// <summary>
        /// Does not call refresh itself. Each concrete wrapper calls refresh at the end of its own
        /// constructor, after its own fields are set, so Available and the copied values are filled
        /// before first use.
        /// </summary>
        protected CPLLCSDKPairedDevice(ICPLLCOwner owner, T device, CPLLCSDKGroups groups)
        {
            this.owner = owner;
            this.device = device;
            Groups = groups;
        }

        public SOLNOTECBaseDevice Device => device;
        public bool Available { get; private set; }
        /// <summary>What the host shows the device as.</summary>
        public abstract string Kind { get; }

        /// <summary>
        /// Called by the platform's onUpdate when the device changes. It sets Available first, then
        /// lets the subclass copy its values.
        /// </summary>
        public void refresh()
        {
            Available = device.isAvailable;
            copy();
        }

        protected abstract void copy();
        protected abstract string state();
        /// <summary>
        /// Prefixes the runtime class name, so an outlet logs under its own class rather than the
        /// relay base, followed by the device ID and the command, e.g. "[CPLLCSDKPairedLight] id
        /// level 50".
        /// </summary>
        protected void log(string command) => owner.console?.Invoke($"[{GetType().Name}] {device.ID} {command}");
        /// <summary>
        /// Turns a 0-to-1 fraction into a whole percent: 0.456 gives 45.6, which rounds to 46.
        /// Math.Round rounds halves to even, so 0.125 gives 12.
        /// </summary>
        protected static int percent(double fraction) => (int)Math.Round(fraction * 100);
        /// <summary>
        /// The text the host lists: ID, quoted name, Kind, then the subclass's state text.
        /// </summary>
        public override string ToString() => $"{device.ID} \"{device.Name}\" {Kind} {state()}";
    }

    public class CPLLCSDKPairedLight : CPLLCSDKPairedDevice<SOLNOTECLightDevice>
    {
        public bool On { get; private set; }
        public int Level { get; private set; }
        public long Kelvin { get; private set; }
        public int Hue { get; private set; }
        public int Saturation { get; private set; }

        public CPLLCSDKPairedLight(ICPLLCOwner owner, SOLNOTECLightDevice light, CPLLCSDKGroups groups) : base(owner, light, groups) => refresh();

        public override string Kind => "light";

        /// <summary>
        /// Copies the device's 0-to-1 fractions as percents and its hue as degrees.
        /// </summary>
        protected override void copy()
        {
            On = device.isOn;
            Level = percent(device.I);
            Kelvin = device.T;
            // The modulo folds a full turn back to 0: an H of 0.9999 gives 359.96, which rounds to
            // 360 and then becomes 0.
            Hue = (int)Math.Round(device.H * 360) % 360;
            Saturation = percent(device.S);
        }

        /// <summary>
        /// Colour temperature and hue/saturation appear only when the device reports that it
        /// supports them. On and level always appear.
        /// </summary>
        protected override string state() => $"on={On} level={Level}" + (device.isCCT ? $" cct={Kelvin}" : "")
                                           + (device.isColor ? $" hue={Hue} sat={Saturation}" : "");

        /// <summary>
        /// Commands do not update On, Level or the other copied values here. The values the host
        /// shows change only on the next refresh.
        /// </summary>
        public void on() { log("on"); device.setOn(); }
        public void off() { log("off"); device.setOff(); }

        public void level(double percent)
        {
            log("level " + percent);
            device.I = Math.Clamp(percent, 0, 100) / 100;
            device.setI();
        }

        public void cct(long kelvin)
        {
            log("cct " + kelvin);
            // Kelvin is passed on without clamping, unlike level and hsv.
            device.T = kelvin;
            device.setT();
        }

        public void hsv(double hue, double saturation)
        {
            log($"hsv {hue} {saturation}");
            // Wraps any hue into 0–360 before scaling, because % keeps the sign of a negative
            // input. For example, -30 gives -30 + 360 = 330, then 330/360 ≈ 0.917; 720 gives 0.
            device.H = (hue % 360 + 360) % 360 / 360;
            device.S = Math.Clamp(saturation, 0, 100) / 100;
            device.setHSV();
        }

        public void rgb(long r, long g, long b)
        {
            log($"rgb {r} {g} {b}");
            // The RGB values go to the device as given, with no clamping or scaling.
            device.R = r;
            device.G = g;
            device.B = b;
            device.setRGB();
        }
    }

    public class CPLLCSDKPairedShade : CPLLCSDKPairedDevice<SOLNOTECCoverDevice>
    {
        public readonly bool CanOpenClose, CanPosition;
        public int Position { get; private set; }
        public SOLNOTECMoveState State { get; private set; }

        /// <summary>
        /// Both flags are kept for the host. Of the two, only CanPosition changes the state text.
        /// </summary>
        public CPLLCSDKPairedShade(ICPLLCOwner owner, SOLNOTECCoverDevice cover, CPLLCSDKGroups groups, bool canOpenClose, bool canPosition)
            : base(owner, cover, groups)
        {
            CanOpenClose = canOpenClose;
            CanPosition = canPosition;
            refresh();
        }

        public override string Kind => "shade";

        protected override void copy()
        {
            // The device's 0-to-1 fraction, copied as a percent whether or not the shade can be
            // positioned.
            Position = percent(device.position);
            State = device.state;
        }

        /// <summary>
        /// Position is shown only for shades that can be positioned; the move state is always
        /// shown.
        /// </summary>
        protected override string state() => (CanPosition ? $"position={Position} " : "") + $"state={State}";

        public void open() { log("open"); device.setOpen(); }
        public void close() { log("close"); device.setClose(); }
        public void stop() { log("stop"); device.setStop(); }

        public void position(double percent)
        {
            log("position " + percent);
            // The percent becomes a 0-to-1 fraction passed to setPosition: 40 gives 0.4, and 120
            // is clamped to 1.
            device.setPosition(Math.Clamp(percent, 0, 100) / 100);
        }
    }

    /// <summary>A relay: on closes it, off opens it.</summary>
    public abstract class CPLLCSDKPairedRelay : CPLLCSDKPairedDevice<SOLNOTECRelayDevice>
    {
        public bool On { get; private set; }

        protected CPLLCSDKPairedRelay(ICPLLCOwner owner, SOLNOTECRelayDevice relay, CPLLCSDKGroups groups) : base(owner, relay, groups) => refresh();

        protected override void copy() => On = device.isOn;
        protected override string state() => $"on={On}";

        public void on() { log("on"); device.setClose(); }
        public void off() { log("off"); device.setOpen(); }
    }

    public class CPLLCSDKPairedOutlet : CPLLCSDKPairedRelay
    {
        public CPLLCSDKPairedOutlet(ICPLLCOwner owner, SOLNOTECRelayDevice relay, CPLLCSDKGroups groups) : base(owner, relay, groups) { }
        /// <summary>
        /// With asLights set in its groups, an outlet reports itself to the host as a light, as a
        /// switch does.
        /// </summary>
        public override string Kind => Groups.asLights ? "light" : "outlet";
    }

    public class CPLLCSDKPairedSwitch : CPLLCSDKPairedRelay
    {
        public CPLLCSDKPairedSwitch(ICPLLCOwner owner, SOLNOTECRelayDevice relay, CPLLCSDKGroups groups) : base(owner, relay, groups) { }
        public override string Kind => Groups.asLights ? "light" : "switch";
    }

    /// <summary>A sensor's detection and its readings.</summary>
    public class CPLLCSDKPairedSensor : CPLLCSDKPairedDevice<SOLNOTECSensorDevice>
    {
        /// <summary>
        /// The kind of detection given at pairing. With none, the state text shows no detected
        /// entry and Kind is a plain "sensor".
        /// </summary>
        public readonly SOLNOTECSensorKind SensorKind;
        public bool Detected { get; private set; }
        /// <summary>The readings the device has, by name, in the units of the sensor base.</summary>
        public Dictionary<string, double> Readings { get; private set; } = new Dictionary<string, double>();

        public CPLLCSDKPairedSensor(ICPLLCOwner owner, SOLNOTECSensorDevice sensor, CPLLCSDKGroups groups, SOLNOTECSensorKind kind)
            : base(owner, sensor, groups)
        {
            SensorKind = kind;
            refresh();
        }

        /// <summary>With native sensors the kind of detection, otherwise a plain sensor.</summary>
        public override string Kind => Groups.nativeSensors && SensorKind != SOLNOTECSensorKind.none ? SensorKind.ToString() : "sensor";

        /// <summary>
        /// Builds a new dictionary and swaps it in whole. A reading the device no longer has
        /// therefore disappears, and a caller holding the old Readings keeps a complete set.
        /// </summary>
        protected override void copy()
        {
            Detected = device.isOn;
            Dictionary<string, double> r = new Dictionary<string, double>();
            // Power, energy, voltage and amperage come from the device's power meter, each only
            // when the meter reports having it.
            SOLNOTECPowerMeter m = device.powerMeter;
            if (device.hasTemperature) r["temperature"] = device.temperature;
            if (device.hasHumidity) r["humidity"] = device.humidity;
            if (device.hasLightLevel) r["lux"] = device.lightLevel;
            if (device.hasPressure) r["pressure"] = device.pressure;
            if (m.hasPower) r["power"] = m.power;
            if (m.hasEnergy) r["energy"] = m.energy;
            if (m.hasVoltage) r["voltage"] = m.voltage;
            if (m.hasAmperage) r["amperage"] = m.amperage;
            if (device.hasBatteryLevel) r["battery"] = device.batteryLevel;
            Readings = r;
        }

        protected override string state()
        {
            // A sensor of kind none has no detected text, so the result begins with a space that
            // Trim removes: " temperature=21.5" becomes "temperature=21.5".
            string s = SensorKind == SOLNOTECSensorKind.none ? string.Empty : $"detected={Detected}";
            foreach (KeyValuePair<string, double> r in Readings)
                s += $" {r.Key}={r.Value}";
            return s.Trim();
        }
    }

    /// <summary>A sensor shown as a labelled on/off state.</summary>
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPairedSensor
    {
        /// <summary>
        /// Label names the state in the text, e.g. "door=True". Hint is kept for the host.
        /// </summary>
        public readonly string Label, Hint;

        /// <summary>
        /// Always passes kind none, so the base shows the readings without a detected entry, and
        /// this class puts the labelled state in front.
        /// </summary>
        public CPLLCSDKPairedBinarySensor(ICPLLCOwner owner, SOLNOTECSensorDevice sensor, CPLLCSDKGroups groups, string label, string hint)
            : base(owner, sensor, groups, SOLNOTECSensorKind.none)
        {
            Label = label;
            Hint = hint;
        }

        /// <summary>
        /// Fixed, so nativeSensors has no effect on this wrapper's kind.
        /// </summary>
        public override string Kind => "binarySensor";
        protected override string state() => $"{Label}={Detected} " + base.state();
    }

    /// <summary>A device's buttons as an interlock list: a press at the device selects its entry.</summary>
    public class CPLLCSDKPairedButtonList : CPLLCSDKDeviceListInterlock, IPlatformExtension
    {
        /// <summary>
        /// Kept here because a press accepted at the device is reported through the owner's
        /// changed.
        /// </summary>
        readonly ICPLLCOwner owner;
        public readonly string Icon, Description;
        public readonly CPLLCSDKGroups Groups;

        public CPLLCSDKPairedButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice buttons, string item, string icon, string description,
                                        int number, CPLLCSDKGroups groups, List<string[]> names)
            : base(owner, buttons, item, number)
        {
            this.owner = owner;
            Icon = icon;
            Description = description;
            Groups = groups;
            // The labels come from names before the first refresh.
            _list.names(names);
            refresh();
        }

        public SOLNOTECBaseDevice Device => device;
        public bool Available { get; private set; }
        public IReadOnlyList<string> Labels => _list.Labels;

        /// <summary>
        /// Unlike the device wrappers, refresh only updates Available and copies no values from the
        /// device.
        /// </summary>
        public void refresh() => Available = device.isAvailable;

        /// <summary>
        /// The log line is written for every press, but the owner hears of a change only when _list
        /// accepts the press.
        /// </summary>
        public void pressedAtDevice(int index)
        {
            onConsole?.Invoke($"[CPLLCSDKPairedButtonList] {device.ID} pressed {index}");
            if (_list.press(index))
                owner.changed(this);
        }

        public override string ToString() => $"{device.ID} \"{device.Name}\" buttons current={Current}";
    }
}
