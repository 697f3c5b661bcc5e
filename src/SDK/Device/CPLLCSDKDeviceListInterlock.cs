/*
 * Builds the button list as an interlock list from the item name and count, and exposes that
 * list's current selection and mode switch, logging list creation and mode changes through the
 * console callback.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"[{deviceType().Name}]CPLLCSDKDeviceListInterlock：item=[{item}], number=[{number}]");
            return new CPLLCSDKExtensionUIListInterlock(uiOwner(), deviceConfig().coverType, 100, item, number);
        }

        /// <summary>
        /// Returns an empty string when no list exists or it is not an interlock list.
        /// </summary>
        public string Current { get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; } }

        /// <summary>
        /// Does nothing beyond logging when the list is missing or not an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"[{deviceType().Name}]CPLLCSDKDeviceListInterlock：mode=[{mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
