/*
 * Maps one endpoint of a hub device onto the control system's light model. The constructor reads
 * the endpoint's traits once to decide whether the light is dimmable, colour-temperature or full
 * colour, and what temperature range it has, then calls update to copy the hub's current values
 * in. update turns raw trait values into the base class's 0..1 level, hue and saturation and a
 * kelvin temperature. The set methods work the other way: they scale and clamp I, T, H and S into
 * each trait's own range and send the result through Owner.set. Those properties must be assigned
 * before the matching set call, because the call reads them.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices;

// A light on one endpoint of an Aqara device
public class AqaraLight : SOLNOTECLightDevice, IAqaraDevice
{
    private AqaraTrait? lightTrait;                                     // on/off
    private AqaraTrait? brightnessTrait;                                // writable = dimmable
    private AqaraTrait? colorTempTrait;                                 // writable = CCT
    private AqaraTrait? hueTrait;                                       // writable = color light
    private AqaraTrait? saturationTrait;
    /// <summary>
    /// Last known level as a fraction from 0 to 1, starting at full. It is kept across updates, so
    /// an off light still holds the level it had before it was switched off.
    /// </summary>
    private double brightnessPercent = 1;

    public AqaraLight(SOLNOTECAqara owner, AqaraState state, int endpoint, bool many)                      // ctor
    {
        Owner = owner;
        State = state;
        Endpoint = endpoint;

        AqaraDevice.establish(this, owner, state, endpoint, many
            ? $"e{endpoint}" : null);

        if (many)
        {
            // the endpoint got its own name
            Name = AqaraDevice.nameOf(state, AqaraRelay.endpointName(state, endpoint));
        }

        // Any of these may be null when the endpoint lacks the trait, and the capability flags
        // below treat null as absent.
        lightTrait = state.trait(TRAIT_LIGHT_ON, endpoint);
        brightnessTrait = state.trait(TRAIT_BRIGHTNESS, endpoint);
        colorTempTrait = state.trait(TRAIT_COLOR_TEMP, endpoint);
        hueTrait = state.trait(TRAIT_HUE, endpoint);
        saturationTrait = state.trait(TRAIT_SATURATION, endpoint);

        TTunitMs = 1;
        hasIntRamp = false;
        hasCCTRamp = false;

        // A trait that exists but is read-only does not count, so such a light reports its level
        // but is not dimmable.
        isDimmable = brightnessTrait != null && brightnessTrait.isWritable;
        isCCT = colorTempTrait != null && colorTempTrait.isWritable;
        // Colour needs both a hue and a saturation trait, but only the hue trait's writability is
        // checked.
        isColor = hueTrait != null && saturationTrait != null && hueTrait.isWritable;
        // A maximum of 1000 or less is taken as mireds rather than kelvin, and a trait with no
        // maximum is assumed to be mireds (500). With no temperature trait at all, isMired is
        // false.
        isMired = colorTempTrait != null && (colorTempTrait.Max ?? 500) <= 1000;

        if (isMired)
        {
            // Mireds invert, so the kelvin minimum comes from the mired maximum: Max 370 and Min
            // 153 give 2703 to 6536 K. Math.Max(1, ...) keeps a zero minimum from dividing by
            // zero.
            cct = new SOLNOTECRange
            {
                min = (long)Math.Round(1000000 / (colorTempTrait.Max ?? 500)),
                max = (long)Math.Round(1000000 / Math.Max(1, colorTempTrait.Min ?? 153)),
            };
        }
        else
        {
            // Kelvin values are used as they are, and a light with no temperature trait still gets
            // a 2700 to 6500 K range.
            cct = new SOLNOTECRange
            {
                min = (long)(colorTempTrait?.Min ?? 2700),
                max = (long)(colorTempTrait?.Max ?? 6500),
            };
        }

        // A light without colour is fixed in cct mode; a colour light leaves Mode as it was.
        if (!isColor)
        {
            Mode = SOLNOTECLightMode.cct;
        }

        // The first state copy runs before isInitialized is set, so it is part of construction.
        update();
        isInitialized = true;
    }

    private int endpointValue = 0;
    public string DeviceId => State.Did;
    public int Endpoint { get => endpointValue; private set => endpointValue = value; }
    private SOLNOTECAqara? ownerValue = null;
    public SOLNOTECAqara Owner { get => ownerValue!; private set => ownerValue = value; }
    private AqaraState? stateValue;
    public AqaraState State { get => stateValue!; private set => stateValue = value; }
    public SOLNOTECBaseDevice Device => this;
    private bool isMiredValue = false;
    public bool isMired { get => isMiredValue; private set => isMiredValue = value; }

    public override string ToString() => $"AqaraLight '{ID}' ({Name}) on={isOn} I={I} CCT={T} H={H} S={S} available={isAvailable}";

    /// <summary>
    /// Endpoint 0 is never a light. An on/off trait alone is not enough: the endpoint also needs
    /// brightness, colour temperature or hue, or an endpoint type that contains singlefirelive.
    /// </summary>
    public static bool isLight(AqaraState s, int e)        // can this state/endpoint be a light
    {
        if (e == 0 || !s.has(TRAIT_LIGHT_ON, e))
        {
            return false;
        }

        return s.has(TRAIT_BRIGHTNESS, e) || s.has(TRAIT_COLOR_TEMP, e) ||
            s.has(TRAIT_HUE, e) ||
            s.endpointType(e).IndexOf("singlefirelive", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public void update()      // sync state with the device
    {
        this.onConsole?.Invoke("Update " + this.ID);

        try
        {
            AqaraDevice.available(this, Owner, State);

            double? bri = State.getDouble(TRAIT_BRIGHTNESS, Endpoint);
            bool? on = State.getBool(TRAIT_LIGHT_ON, Endpoint);

            if (on != null)
            {
                isOn = (bool)on;
            }

            // A missing or zero brightness is ignored, so the stored level survives an off report.
            // Otherwise the level is the raw value over the trait maximum (100 by default), capped
            // at 1: 128 of 254 gives 0.504. A light that is on but has no dimmer is shown at full.
            if (bri != null && (double)bri > 0)
            {
                brightnessPercent = Math.Min(1.0, (double)bri / (brightnessTrait?.Max ?? 100));
            }
            else if (isOn && !isDimmable)
            {
                brightnessPercent = 1;
            }

            I = isOn ? brightnessPercent : 0;

            double? ct = State.getDouble(TRAIT_COLOR_TEMP, Endpoint);

            if (isCCT && ct != null && (double)ct > 0)
            {
                // Mired readings are inverted, so 250 becomes 4000 K. A zero or missing reading
                // leaves T unchanged.
                T = (int)Math.Round(isMired ? 1000000 / (double)ct : (double)ct);
            }

            double? hue = State.getDouble(TRAIT_HUE, Endpoint);
            double? sat = State.getDouble(TRAIT_SATURATION, Endpoint);

            if (isColor && hue != null)
            {
                // Hue and saturation are divided by the trait maximum (360 and 100 by default) and
                // clamped to 0..1, so a hue of 90 gives 0.25.
                H = Math.Min(1.0, Math.Max(0.0, (double)hue / (hueTrait!.Max ?? 360)));
            }

            if (isColor && sat != null)
            {
                S = Math.Min(1.0, Math.Max(0.0, (double)sat / (saturationTrait!.Max ?? 100)));
            }
        }
        catch (Exception ex)
        {
            // A failure is reported through onException instead of being thrown, and the fields
            // already set in this pass keep their new values.
            this.onException?.Invoke("Update " + this.ID, ex);
        }
    }

    public override void setOn()
    {
        this.onConsole?.Invoke("Set On " + this.ID);
        Owner.set(this, lightTrait!, true);
    }

    public override void setOff()
    {
        this.onConsole?.Invoke("Set Off " + this.ID);
        Owner.set(this, lightTrait!, false);
    }

    public override void setI()
    {
        this.onConsole?.Invoke($"{this.ID} Set I = {this.I}");

        // Zero or below means off, and no brightness is written.
        if (I <= 0)
        {
            setOff();
            return;
        }

        // A light without a dimmer treats any positive level as on.
        if (!isDimmable)
        {
            setOn();
            return;
        }

        double top = brightnessTrait!.Max ?? 100;
        double value = Math.Max(brightnessTrait.Min ?? 1, Math.Min(top, Math.Round(Math.Min(1, I) * top)));

        Owner.set(this, brightnessTrait, value);

        // Brightness is written first, and the light is switched on only when isOn shows it off.
        if (!isOn)
        {
            setOn();
        }
    }

    // apply a temperature
    public override void setT()
    {
        this.onConsole?.Invoke($"{this.ID} Set T = {this.T}");

        if (!isCCT)
        {
            return;
        }

        // limit it to the driver's ranges first, then to the device's steps
        double k = Math.Min(Math.Max((double)T, cct.min), cct.max);
        // For a mired trait the clamped kelvin is inverted back, so 4000 K becomes 250. The
        // device's own Min and Max then clamp the raw value a second time.
        double raw = isMired ? Math.Round(1000000 / k) : k;

        if (colorTempTrait!.Min != null)
        {
            raw = Math.Max((double)colorTempTrait.Min, raw);
        }

        if (colorTempTrait.Max != null)
        {
            raw = Math.Min((double)colorTempTrait.Max, raw);
        }

        Owner.set(this, colorTempTrait, raw);
    }

    public override void setTV()
    {
        this.onConsole?.Invoke($"{this.ID} Set TV({this.T}, {this.I})");

        if (I <= 0)
        {
            setOff();
            return;
        }

        // The temperature goes out before the level, so any switch-on that setI sends comes last.
        setT();
        setI();
    }

    /// <summary>
    /// A hue or saturation change alone is sent without the level, while setHSV() also sends the
    /// level.
    /// </summary>
    public override void setH() { this.onConsole?.Invoke("Set H " + this.ID); setHSV(false); }
    public override void setS() { this.onConsole?.Invoke("Set S " + this.ID); setHSV(false); }
    public override void setHSV() { this.onConsole?.Invoke("Set HSV " + this.ID); setHSV(true); }

    public override void setRGB()
    {
        this.onConsole?.Invoke($"{this.ID} Set RGB({this.R}, {this.G}, {this.B})");

        if (!isColor)
        {
            return;
        }

        // The base class turns R, G and B into H and S before they are written.
        SOLNOTECLightDevice.RGBtoHSV(this);
        setHSV(true);
    }

    private void setHSV(bool levelToo)      // write hue and saturation, and the level when asked
    {
        this.onConsole?.Invoke($"{this.ID} Set HSV({this.H}, {this.S}, {this.I}, {levelToo})");

        if (!isColor)
        {
            return;
        }

        // H and S are clamped to 0..1 and scaled up to each trait's maximum, so H = 0.25 with Max
        // 360 sends 90.
        Owner.set(this, hueTrait!, Math.Round(Math.Min(1, Math.Max(0, H)) * (hueTrait!.Max ?? 360)));
        Owner.set(this, saturationTrait!, Math.Round(Math.Min(1, Math.Max(0, S)) * (saturationTrait!.Max ?? 100)));

        // With the level included, a zero level does not switch the light off here; only a
        // positive level goes through setI.
        if (levelToo && I > 0)
        {
            setI();
        }
    }
}
