/*
 * The base of a platform driver: declares its options, checks and applies the values the host
 * sets, keeps the host's saved values, and pairs the driver's devices with host-facing wrappers
 * that it refreshes as the devices change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform.Enums;
using SOLNOTEC.SDK.Platform.Interfaces;
using ApplyAction = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Setup runs in order: beginPlatform, then the option declarations, then endPlatform. The host
    /// then sets values with setValue and calls apply. Device changes reach the host through
    /// pairDevice, onUpdate and deviceChanged.
    /// </summary>
    public class CPLLCSDKPlatform : ICPLLCOwner, IDisposable
    {
        public const string debug = "debug";
        readonly DriverControllerCreationArgs args;
        readonly CPLLCSDKOptions options;
        /// <summary>
        /// Maps an option name to the message for its bad value. It is rebuilt on each apply and
        /// added to by invalidOption, so both take its lock.
        /// </summary>
        readonly Dictionary<string, string> flagged = new Dictionary<string, string>();
        /// <summary>
        /// Wrappers keyed by device ID, so a device has at most one wrapper. Every access locks
        /// this dictionary.
        /// </summary>
        readonly Dictionary<string, IPlatformExtension> paired = new Dictionary<string, IPlatformExtension>();
        /// <summary>
        /// Serializes apply, so a second call waits until the running handler finishes.
        /// </summary>
        readonly object applying = new object();
        /// <summary>
        /// The IDs paired during a link pass. It is null outside a pass, and pairDevice then
        /// records nothing.
        /// </summary>
        HashSet<string> linked;
        Action<ApplyAction, string> handler;
        /// <summary>
        /// Volatile because isApplyThread reads it from whichever thread asks.
        /// </summary>
        volatile Thread applyThread;

        /// <summary>The console, set to the host's log while the debug option is on.</summary>
        protected Action<string> onConsole;
        /// <summary>Raised with an error that the host should show.</summary>
        public Action<string> errorShown;
        /// <summary>Raised when a paired device has changed.</summary>
        public Action<IPlatformExtension> deviceChanged;

        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources,
                                SOLNOTECBaseDevice host, string hostName, Dictionary<string, string> languageResource)
        {
            this.args = args;
            Host = host;
            HostName = hostName;
            options = new CPLLCSDKOptions(args.ConfigurationController, languageResource);
        }

        /// <summary>The device that stands for the platform itself, and its name.</summary>
        public SOLNOTECBaseDevice Host { get; }
        public string HostName { get; }
        public IReadOnlyList<CPLLCSDKOption> Options => options.Options;
        public IReadOnlyList<string> Steps => options.Steps;
        public IReadOnlyDictionary<string, string> Flagged => flagged;
        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while devices are
        /// paired or dropped.
        /// </summary>
        public IEnumerable<IPlatformExtension> Paired { get { lock (paired) return paired.Values.ToList(); } }

        Action<string> ICPLLCOwner.console => onConsole;
        void ICPLLCOwner.changed(IPlatformExtension device) => deviceChanged?.Invoke(device);

        protected DataDrivenConfigurationController ConfigurationController => args.ConfigurationController;
        protected bool isApplyThread => applyThread == Thread.CurrentThread;
        protected CPLLCSDKOptions gnp() => options;
        protected Dictionary<string, object> gnl() => options.Values;
        protected Dictionary<string, string> gnq() => flagged;
        /// <summary>
        /// Builds a new groups object from the current values on each call. Wrappers keep the one
        /// they were given at pairing.
        /// </summary>
        protected CPLLCSDKGroups gng() => new CPLLCSDKGroups { asLights = options.getBool(CPLLCSDKOptions.asLights),
                                                             nativeSensors = options.getBool(CPLLCSDKOptions.nativeSensors) };

        /// <summary>Begins declaring options; unless appending, the earlier ones are dropped.</summary>
        protected void beginPlatform(bool append)
        {
            // With append, the earlier options stay. endPlatform then resets every value either
            // way.
            if (!append) options.clear();
        }

        /// <summary>
        /// Must follow the option declarations. It resets every non-saved option to its default and
        /// discards values set before.
        /// </summary>
        protected void endPlatform() => options.reset();

        /// <summary>Adds the base's own options.</summary>
        protected void establishSOLNOTEC() => options.addBool(debug, options.text("debugHint"), options.text("debugPrompt"), false);

        protected void useApply(Action<ApplyAction, string> handler) => this.handler = handler;
        /// <summary>
        /// Decides by action alone; the step argument is not read.
        /// </summary>
        protected bool isLinkStep(ApplyAction action, string step) => action == ApplyAction.BeginningFeedbackLinkStep || action == ApplyAction.Applying;

        protected void invalidOption(string option, string message)
        {
            // Lets the apply handler add its own findings. apply clears all flags at its start, so
            // these last until the next apply.
            lock (flagged) flagged[option] = message;
        }

        /// <summary>Sets an option from the host's text, parsed by its kind.</summary>
        public void setValue(string name, string text)
        {
            CPLLCSDKOption o = options.option(name);
            if (o == null || o.Kind == CPLLCSDKOptionKind.Saved)
                throw new ArgumentException("no option " + name);
            // The text is kept as a string unless it parses for its kind. For example, " 42 "
            // becomes 42L for a number option, while "abc" stays a string and apply flags it
            // later; null becomes an empty string.
            object value = text ?? string.Empty;
            if (o.Kind == CPLLCSDKOptionKind.Number && long.TryParse(text?.Trim(), out long n)) value = n;
            if (o.Kind == CPLLCSDKOptionKind.Bool && bool.TryParse(text?.Trim(), out bool b)) value = b;
            options.Values[name] = value;
            // A change to debug takes effect at once, without waiting for apply.
            if (name == debug) handleDebug();
        }

        /// <summary>Flags the values that do not fit their options, then runs the apply handler on this thread.</summary>
        public void apply(ApplyAction action, string step)
        {
            lock (applying)
            {
                lock (flagged)
                {
                    // Flags are rebuilt from scratch on each pass, so a value corrected since the
                    // last apply is no longer flagged.
                    flagged.Clear();
                    foreach (CPLLCSDKOption o in options.Options)
                    {
                        string bad = badValue(o, options.Values.TryGetValue(o.Name, out object v) ? v : null);
                        if (bad != null) flagged[o.Name] = bad;
                    }
                }
                // Set only around the handler and reset in finally even when the handler throws,
                // so isApplyThread is true only inside the handler.
                applyThread = Thread.CurrentThread;
                try { handler?.Invoke(action, step); }
                finally { applyThread = null; }
            }
        }

        static string badValue(CPLLCSDKOption o, object v)
        {
            switch (o.Kind)
            {
                case CPLLCSDKOptionKind.Number:
                    // A value that never parsed is still a string and fails the long test. With
                    // Min 1 and Max 10, both "abc" and 0 give "Prompt: a number from 1 to 10".
                    return v is long n && n >= o.Min && n <= o.Max ? null : $"{o.Prompt}: a number from {o.Min} to {o.Max}";
                case CPLLCSDKOptionKind.List:
                    // Matches ignoring case. A missing or non-string value becomes null and is
                    // flagged.
                    return o.Items.Contains(v as string, StringComparer.OrdinalIgnoreCase) ? null : $"{o.Prompt}: one of {string.Join(", ", o.Items)}";
                case CPLLCSDKOptionKind.Bool:
                    return v is bool ? null : $"{o.Prompt}: true or false";
                // String and saved options are never flagged.
                default:
                    return null;
            }
        }

        /// <summary>
        /// With debug off the console becomes null, and every console?.Invoke in the wrappers and
        /// lists then writes nothing.
        /// </summary>
        protected virtual void handleDebug() => onConsole = options.getBool(debug) ? args.Log : null;

        /// <summary>
        /// Logs only the exception's type name and message, not its stack trace.
        /// </summary>
        protected void onException(string where, Exception ex) => args.Log?.Invoke($"{HostName} {where}: {ex.GetType().Name}: {ex.Message}");

        protected void onError(string message)
        {
            errorShown?.Invoke(message);
            args.Log?.Invoke($"{HostName}: {message}");
        }

        /// <summary>Refreshes the wrapper paired with the device and tells the host.</summary>
        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            IPlatformExtension p = pairedDevice(device);
            // A device with no wrapper is ignored. The host hears of a change only after the
            // wrapper has copied the new state.
            if (p == null) return;
            p.refresh();
            deviceChanged?.Invoke(p);
        }

        /// <summary>Starts a link pass: wrappers not paired again before linkEnded are dropped.</summary>
        protected void linkBegun()
        {
            lock (paired) linked = new HashSet<string>();
        }

        protected void linkEnded()
        {
            lock (paired)
            {
                // Without a preceding linkBegun, nothing is dropped. ToList copies the stale IDs
                // first, because removing entries while enumerating Keys would throw. For example,
                // with A, B and C paired and only A and C paired again in the pass, B is removed.
                if (linked != null)
                    foreach (string id in paired.Keys.Where(id => !linked.Contains(id)).ToList())
                        paired.Remove(id);
                linked = null;
            }
        }

        /// <summary>Pairs a new device through the factory, or an already paired one through pairAgain.</summary>
        protected void pairDevice(SOLNOTECBaseDevice device, Func<IPlatformExtension> factory)
        {
            if (device == null) return;
            // The lookup happens outside the lock, and the factory or pairAgain runs unlocked too,
            // so building a wrapper does not hold up readers of Paired.
            IPlatformExtension old = pairedDevice(device);
            IPlatformExtension made = old == null ? factory() : pairAgain(old, device);
            lock (paired)
            {
                // A factory or pairAgain that returns null unpairs the device. Any other result
                // replaces the entry and counts as linked in the current pass.
                if (made == null)
                    paired.Remove(device.ID);
                else
                {
                    paired[device.ID] = made;
                    linked?.Add(device.ID);
                }
            }
        }

        protected IPlatformExtension pairedDevice(SOLNOTECBaseDevice device)
        {
            lock (paired) return paired.TryGetValue(device.ID, out IPlatformExtension p) ? p : null;
        }

        /// <summary>
        /// Keeps the existing wrapper by default, so a device paired again keeps the groups it was
        /// made with unless an override builds a new wrapper.
        /// </summary>
        protected virtual IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) => old;

        public virtual void Dispose()
        {
            // With the handler cleared, later apply calls only run the flag check.
            handler = null;
            lock (paired) paired.Clear();
        }
    }
}
