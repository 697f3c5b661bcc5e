/*
 * The platform's small shared types: the host-facing kinds of sensors and options, the interface
 * of a paired device, and the device groups read from the options.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform.Enums
{
    public enum SOLNOTECSensorKind { contactClosure, occupancy, water, none }
    public enum CPLLCSDKOptionKind { String, List, Number, Bool, Saved }
}

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    /// <summary>A device paired with the host: the device and a refresh from its state.</summary>
    public interface IPlatformExtension
    {
        SOLNOTECBaseDevice Device { get; }
        void refresh();
    }
}

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>The device groups, as the options read when a device was paired.</summary>
    public class CPLLCSDKGroups
    {
        /// <summary>Switches and outlets are shown to the host as lights.</summary>
        public bool asLights;
        /// <summary>Sensors are shown with their native kind.</summary>
        public bool nativeSensors;
    }
}

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>What the wrappers and lists need of the platform that owns them.</summary>
    public interface ICPLLCOwner
    {
        /// <summary>The platform's console, null while debug is off.</summary>
        System.Action<string> console { get; }
        /// <summary>Reports a change of a paired device (such as a press) to the host.</summary>
        void changed(SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension device);
    }
}
