/*
 * Represents one on/off endpoint of a hub device as a relay. The constructor picks the on/off
 * trait, classes the endpoint as an outlet or a switch from its type and the device model, and
 * marks it read-only when the trait cannot be written. It then calls update to load the current
 * state. update copies the hub's on value into isOn and the open or closed state, and setClose and
 * setOpen write true and false back through the owner.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices;

// A switch or outlet on one endpoint of an Aqara device
public class AqaraRelay : SOLNOTECRelayDevice, IAqaraDevice
{
    private AqaraTrait? switchTrait;                 // on/off

    public AqaraRelay(SOLNOTECAqara owner, AqaraState state, int endpoint, bool many)                  // ctor
    {
        Owner = owner;
        State = state;
        Endpoint = endpoint;

        hasTransition = false;

        AqaraDevice.establish(this, owner, state, endpoint, many
            ? $"e{endpoint}" : null);

        if (many)
        {
            // the endpoint keeps its own name
            Name = AqaraDevice.nameOf(state, endpointName(state, endpoint));
        }

        switchTrait = state.trait(TRAIT_ON, endpoint);

        string type = state.endpointType(endpoint);

        // The endpoint is an outlet when its type contains the outlet type or plug, or when the
        // device model contains plug, all compared case-insensitively. Anything else is a switch.
        Category = type.IndexOf(TYPE_OUTLET, StringComparison.OrdinalIgnoreCase) >= 0 ||
            type.IndexOf("plug", StringComparison.OrdinalIgnoreCase) >= 0 ||
            state.Model.IndexOf("plug", StringComparison.OrdinalIgnoreCase) >= 0
                ? SOLNOTECSwitchCat.outlet : SOLNOTECSwitchCat.switch_;

        // The on trait is read here with no null check, so the endpoint must already have passed
        // isRelay.
        isReadOnly = !switchTrait.isWritable;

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
    public SOLNOTECSwitchCat Category { get; private set; }

    public override string ToString() => $"AqaraRelay '{ID}' ({Name}) Category={Category} on={isOn} available={isAvailable}";

    public static bool isRelay(AqaraState s, int e) => e != 0 && s.has(TRAIT_ON, e);

    public static string endpointName(AqaraState s, int e)        // a switch button's own name, or e1
    {
        // A missing or blank name falls back to e plus the endpoint number, such as e2. AqaraLight
        // uses this method too.
        string name = (s.getString(TRAIT_ENDPOINT_NAME, e) ?? string.Empty).Trim();

        return name != string.Empty ? name : $"e{e}";
    }

    public void update()      // sync state with the device
    {
        this.onConsole?.Invoke("Update " + this.ID);

        try
        {
            AqaraDevice.available(this, Owner, State);

            bool? on = State.getBool(TRAIT_ON, Endpoint);

            // With no on value, both isOn and the open or closed state stay as they were.
            if (on == null)
            {
                return;
            }

            isOn = (bool)on;
            // On is shown as the closed state, as setClose writes it, and off as open.
            state = isOn ? SOLNOTECMoveState.closed : SOLNOTECMoveState.open;
        }
        catch (Exception ex)
        {
            this.onException?.Invoke("Update " + this.ID, ex);
        }
    }

    public override void setClose()
    {
        this.onConsole?.Invoke($"{this.ID} Set Close, readonly={isReadOnly}");

        // A read-only relay sends nothing and only logs the request.
        if (!isReadOnly)
        {
            Owner.set(this, switchTrait!, true);        // true closes the relay
        }
    }

    public override void setOpen()
    {
        this.onConsole?.Invoke($"{this.ID} Set Open, readonly={isReadOnly}");

        if (!isReadOnly)
        {
            Owner.set(this, switchTrait!, false);
        }
    }
}
