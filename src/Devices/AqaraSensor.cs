/*
 * Gathers a hub device's detection state and numeric readings into one read-only sensor. The
 * constructor picks the first detection kind in Kinds that the device has, finds the endpoint of
 * that kind's trait and a temperature trait, and sets a flag for each reading the device offers.
 * update then converts each raw value that is present into the units the sensor base class holds.
 * motion sets the sensor on and starts a hold timer that turns it off later, and a generation
 * counter lets a newer call override an older timer.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices;

// A sensor: a motion kind, numeric readings and a battery level of an Aqara device
public class AqaraSensor : SOLNOTECSensorDevice, IAqaraDevice
{
    public const string cId = ":sensor";
    public const string cName = "Readings";

    // trait that names the kind, kind name
    public static readonly string[][] Kinds = new string[][]
    {
        new string[] { TRAIT_MOTION_STATE, "motion" },
		new string[] { TRAIT_OCCUPANCY_STATUS, "occupancy" },
		new string[] { TRAIT_ALARMING_ALARM, "alarming" },
		new string[] { TRAIT_PRESENCE, "presence" },
		new string[] { TRAIT_IDLE_STATE, "idle" },
		new string[] { "3.51.85", "orientation" },
    };

    // the numeric readings of a sensor
    public static readonly string[] Readings = new string[] { TRAIT_HUMIDITY, TRAIT_ILLUMINANCE,
		TRAIT_PRESSURE, TRAIT_ELECTRICAL_MEASUREMENT_POWER, TRAIT_EM_ENERGY,
		TRAIT_EM_VOLTAGE, TRAIT_EM_AMPERAGE };

    /// <summary>
    /// The hold timer and its counter belong to motion; only the timer started by the latest call
    /// may clear isOn.
    /// </summary>
    private SOLNOTECTimer? holdTimer = null;
    private int holdGeneration = 0;
    private AqaraTrait? temperatureTrait;

    public AqaraSensor(SOLNOTECAqara owner, AqaraState state, bool beside)                             // ctor
    {
        Owner = owner;
        State = state;
        isReadOnly = true;
        hasTransition = false;
        isBeside = beside;

        // When beside is true, the id suffix is cId without its colon, and the name is built from
        // cName.
        AqaraDevice.establish(this, owner, state, 0, beside ? cId.Substring(1) : null);

        if (beside)
        {
            Name = AqaraDevice.nameOf(state, cName);
        }

        // Kind is null when the device has only readings; then no kind row matches and Endpoint
        // stays 0.
        Kind = kindOf(state);

        string[]? kind = Kinds.FirstOrDefault(k => k[1] == Kind);

        // The sensor takes the endpoint of its kind's trait, so later reads of the detection value
        // use that endpoint.
        Endpoint = kind == null ? 0 : state.trait(kind[0]).Endpoint;

        // Only the first trait that passes isTemperature is used.
        temperatureTrait = state.Traits.FirstOrDefault(isTemperature);
        hasTemperature = temperatureTrait != null;
        hasHumidity = state.has(TRAIT_HUMIDITY);
        hasLightLevel = state.has(TRAIT_ILLUMINANCE);
        hasPressure = state.has(TRAIT_PRESSURE);
        powerMeter.hasPower = state.has(TRAIT_ELECTRICAL_MEASUREMENT_POWER);
        powerMeter.hasEnergy = state.has(TRAIT_EM_ENERGY);
        powerMeter.hasVoltage = state.has(TRAIT_EM_VOLTAGE);
        powerMeter.hasAmperage = state.has(TRAIT_EM_AMPERAGE);
        hasBatteryLevel = state.has(TRAIT_POWER_BATTERY);
        pressureUnits = "hpa";

        update();
        isInitialized = true;
    }

    public string DeviceId => State.Did;
    private int endpointValue = 0;
    public int Endpoint { get => endpointValue; private set => endpointValue = value; }
    private SOLNOTECAqara? ownerValue = null;
    public SOLNOTECAqara Owner { get => ownerValue!; private set => ownerValue = value; }
    private AqaraState? stateValue;
    public AqaraState State { get => stateValue!; private set => stateValue = value; }
    public SOLNOTECBaseDevice Device => this;
    private string kindValue = String.Empty;
    public string Kind { get => kindValue; private set => kindValue = value; }
    private bool isBesideValue = false;
    public bool isBeside { get => isBesideValue; private set => isBesideValue = value; }

    public override string ToString() => $"AqaraSensor '{ID}' ({Name}) Kind={Kind} on={isOn} "
        + $"T={(hasTemperature ? $"{temperature}" : "Unknown")} H={(hasHumidity ? $"{humidity}" : "Unknown")} "
        + $"batt={(hasBatteryLevel ? $"{batteryLevel}" : "Unknown")} available={isAvailable}";

    /// <summary>
    /// A readable trait counts when its code names a temperature or its unit has a degree sign,
    /// unless the code holds one of the listed fragments. The fragments are matched
    /// case-sensitively, while temperature is matched case-insensitively.
    /// </summary>
    public static bool isTemperature(AqaraTrait t)        // a reading trait, not settings or a summary
    {
        if (!t.isReadable)
        {
            return false;
        }

        string code = t.Code;

        if (code.Contains("temp_unit") || code.Contains("high_temperature") ||
            code.Contains("low_temperature_alarm") || code.Contains("throttle") ||
            code.Contains("max") || code.Contains("average") ||
            code.Contains("shock_ontime") || code.Contains("tivation"))
        {
            return false;
        }

        return code.IndexOf("temperature", StringComparison.OrdinalIgnoreCase) >= 0 ||
            t.Unit.Contains("°") || t.Unit.Contains("℃");
    }

    /// <summary>
    /// Kinds is checked in order, so a device with several detection traits gets the first kind
    /// listed.
    /// </summary>
    public static string? kindOf(AqaraState s)        // the kind of the motion trait the state has
        => Kinds.FirstOrDefault(k => s.has(k[0]))?[1];

    /// <summary>
    /// A reading counts only when its trait is readable.
    /// </summary>
    public static bool hasReadings(AqaraState s)      // any of the numeric readings
        => s.Traits.Any(t => Readings.Any(r => t.Code == r && t.isReadable));

    public static bool isSensor(AqaraState s)        // any sensor state, with or without an endpoint
        => kindOf(s) != null || hasReadings(s);

    public void update()      // sync state with the device
    {
        this.onConsole?.Invoke("Update " + this.ID);

        try
        {
            AqaraDevice.available(this, Owner, State);
            // lastSeen is set on every update, even when nothing below changes.
            lastSeen = DateTime.Now;

            // Orientation is not read as a true or false detection; for that kind, only motion
            // sets isOn.
            if (Kind != null && Kind != "orientation")
            {
                bool? detected = State.getBool(Kinds.First(k => k[1] == Kind)[0], Endpoint);

                if (detected != null)
                {
                    isOn = (bool)detected;
                }
            }

            // The temperature comes from the trait found in the constructor, not from a fixed
            // code.
            double? value = AqaraState.number(State.get(temperatureTrait));

            if (value != null)
            {
                // Values beyond ±200 are taken as hundredths, so 2350 becomes 23.5 while 23.5
                // stays as it is.
                temperature = Math.Abs((double)value) > 200 ? (double)value / 100 : (double)value;
                isCelsius = true;
            }

            value = State.getDouble(TRAIT_HUMIDITY);

            if (value != null)
            {
                // Humidity above 100 is taken as hundredths, so 4560 gives 46 after rounding. The
                // result is clamped to 0..100.
                humidity = (long)Math.Max(0, Math.Min(100, Math.Round((double)value > 100 ? (double)value / 100 : (double)value)));
            }

            value = State.getDouble(TRAIT_ILLUMINANCE);

            if (value != null)
            {
                lightLevel = (long)Math.Max(0, Math.Round((double)value));
            }

            value = State.getDouble(TRAIT_PRESSURE);

            if (value != null)
            {
                // Pressure above 2000 is divided by 100 and anything else is multiplied by 10, so
                // 101325 and 101.3 both land near 1013 hPa.
                pressure = (double)value > 2000 ? (double)value / 100 : (double)value * 10;
            }

            value = State.getDouble(TRAIT_ELECTRICAL_MEASUREMENT_POWER);
            if (value != null) { powerMeter.power = (double)value; }

            value = State.getDouble(TRAIT_EM_ENERGY);
            // Energy is divided by 1000, so 2500 becomes 2.5.
            if (value != null) { powerMeter.energy = (double)value / 1000; }

            value = State.getDouble(TRAIT_EM_VOLTAGE);
            if (value != null) { powerMeter.voltage = (double)value; }

            value = State.getDouble(TRAIT_EM_AMPERAGE);
            if (value != null) { powerMeter.amperage = (double)value; }

            value = State.getDouble(TRAIT_POWER_BATTERY);

            if (value != null)
            {
                double max = State.trait(TRAIT_POWER_BATTERY).Max ?? 100;

                // When the battery trait's maximum is 200 or more, the value is halved, so 150 of
                // 200 gives 75. The result is rounded and clamped to 0..100.
                batteryLevel = (long)Math.Max(0, Math.Min(100, Math.Round(max >= 200 ? (double)value / 2 : (double)value)));
            }
        }
        catch (Exception ex)
        {
            // A failure is reported instead of being thrown, and readings handled before it keep
            // their new values.
            this.onException?.Invoke("Update " + this.ID, ex);
        }
    }

    public void motion()      // a detection with its own hold time
    {
        this.onConsole?.Invoke($"{this.ID} Motion, hold {Owner.holdSeconds}s");

        // Only an orientation sensor uses this hold; any other kind returns after logging and
        // keeps the state update gave it.
        if (Kind != "orientation")
        {
            return;
        }

        isOn = true;

        // Each call takes a new generation, so a callback from an older timer that still fires
        // sees the mismatch and leaves isOn alone.
        int generation = ++this.holdGeneration;

        // The previous timer is disposed before the new one replaces it.
        this.holdTimer?.Dispose();
        // The hold lasts Owner.holdSeconds, raised to 5 when it is smaller.
        this.holdTimer = new SOLNOTECTimer((s, e) =>
        {
            if (generation == this.holdGeneration)
            {
                this.isOn = false;
                Owner.onUpdate?.Invoke(this);
            }
        }, Math.Max(5, Owner.holdSeconds), false, false);
    }
}
