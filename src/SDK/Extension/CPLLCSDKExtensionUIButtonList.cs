/*
 * The host-facing list of buttons: its labels (item and index until names are set) and the
 * presses; the interlock list also keeps the entry pressed last.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;
        /// <summary>The kind of list the host shows, and the host's id of the first button.</summary>
        public readonly string CoverType;
        public readonly int BaseId;
        public string[] Labels { get; }
        /// <summary>The index pressed last, or -1.</summary>
        public int LastPressed { get; private set; } = -1;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int baseId, string item, int number)
        {
            this.owner = owner;
            CoverType = coverType;
            BaseId = baseId;
            Labels = Enumerable.Range(1, number).Select(i => $"{item} {i}").ToArray();
        }

        /// <summary>Labels the buttons in order with each entry's first text.</summary>
        public void names(List<string[]> names)
        {
            for (int i = 0; i < Labels.Length && i < names.Count; i++)
                Labels[i] = names[i][0];
        }

        /// <summary>Records a press; an index outside the list is ignored.</summary>
        public virtual bool press(int index)
        {
            owner.console?.Invoke($"CPLLCSDKExtensionUIButtonList.press {index} of {Labels.Length}");
            if (index < 0 || index >= Labels.Length) return false;
            LastPressed = index;
            return true;
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public const string interlock = "interlock", momentary = "momentary";
        public string Mode { get; private set; } = interlock;
        /// <summary>The entry pressed last in interlock mode; empty in momentary mode.</summary>
        public string Current { get; private set; } = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int baseId, string item, int number)
            : base(owner, coverType, baseId, item, number) { }

        public override bool press(int index)
        {
            if (!base.press(index)) return false;
            if (Mode == interlock) Current = Labels[index];
            return true;
        }

        /// <summary>"interlock" or "momentary"; momentary clears Current.</summary>
        public void setMode(string mode)
        {
            if (mode != interlock && mode != momentary) return;
            Mode = mode;
            if (mode == momentary) Current = string.Empty;
        }
    }
}
