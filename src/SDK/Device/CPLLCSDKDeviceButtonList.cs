/*
 * The base of a device shown to the host as a list of buttons: the device, its owner's console,
 * the list's settings, and the host-facing list made by newList.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>How the host shows the list.</summary>
    public class CPLLCSDKButtonListSettings
    {
        /// <summary>The host keeps the list's selection across restarts.</summary>
        public bool useSaveState = true;
        public string uiTitle = string.Empty;
        public string coverType = "buttonList";
    }

    public class CPLLCSDKDeviceButtonList
    {
        readonly ICPLLCOwner owner;
        protected readonly SOLNOTECListButtonsDevice device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
        }

        public CPLLCSDKButtonListSettings Settings { get; } = new CPLLCSDKButtonListSettings();
        protected Action<string> onConsole => owner.console;
        protected Type deviceType() => device.GetType();
        protected ICPLLCOwner uiOwner() => owner;
        protected CPLLCSDKButtonListSettings deviceConfig() => Settings;

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
            => new CPLLCSDKExtensionUIButtonList(owner, Settings.coverType, 100, item, number);
    }
}
