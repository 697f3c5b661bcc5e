/*
 * The options a platform declares for the host's setup form, the values set for them, and the
 * hidden slots it keeps in the host's store of saved values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;
using SOLNOTEC.SDK.Platform.Enums;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>One option of the setup form.</summary>
    public class CPLLCSDKOption
    {
        public string Name, Hint, Prompt, Step;
        public CPLLCSDKOptionKind Kind;
        public object Default;
        public long Min, Max;
        public string[] Items;
        public bool Required, Hidden;
    }

    public class CPLLCSDKOptions
    {
        public const string asLights = "asLights", nativeSensors = "nativeSensors";
        readonly List<CPLLCSDKOption> options = new List<CPLLCSDKOption>();
        readonly List<string> steps = new List<string>();
        readonly DataDrivenConfigurationController store;
        readonly Dictionary<string, string> texts;
        string step = string.Empty;

        public CPLLCSDKOptions(DataDrivenConfigurationController store, Dictionary<string, string> texts)
        {
            this.store = store;
            this.texts = texts ?? new Dictionary<string, string>();
        }

        public IReadOnlyList<CPLLCSDKOption> Options => options;
        public IReadOnlyList<string> Steps => steps;
        /// <summary>The values set, by option name.</summary>
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        /// <summary>A label text of the base, or its key when the resource lacks it.</summary>
        public string text(string key) => texts.TryGetValue(key, out string t) ? t : key;
        public CPLLCSDKOption option(string name) => options.FirstOrDefault(o => o.Name == name);

        internal void clear()
        {
            options.Clear();
            steps.Clear();
            Values.Clear();
            step = string.Empty;
        }

        /// <summary>Sets every value to its option's default.</summary>
        internal void reset()
        {
            Values.Clear();
            foreach (CPLLCSDKOption o in options.Where(o => o.Kind != CPLLCSDKOptionKind.Saved))
                Values[o.Name] = o.Default;
        }

        CPLLCSDKOption add(string name, CPLLCSDKOptionKind kind, string hint, string prompt, object def, bool required, bool hidden)
        {
            CPLLCSDKOption o = new CPLLCSDKOption { Name = name, Kind = kind, Hint = hint, Prompt = prompt, Default = def,
                                                    Required = required, Hidden = hidden, Step = step };
            options.Add(o);
            return o;
        }

        /// <summary>Options added after this belong to the step.</summary>
        public void addStep(string name)
        {
            steps.Add(name);
            step = name;
        }

        public void addString(string name, string popup, string prompt, string def, bool required, bool hidden)
            => add(name, CPLLCSDKOptionKind.String, popup, prompt, def, required, hidden);

        public void addList(string name, string popup, string label, string def, string[] items, bool required)
            => add(name, CPLLCSDKOptionKind.List, popup, label, def, required, false).Items = items;

        public void addNumber(string name, string hint, string prompt, long def, long min, long max, bool required, bool hidden)
        {
            CPLLCSDKOption o = add(name, CPLLCSDKOptionKind.Number, hint, prompt, def, required, hidden);
            o.Min = min;
            o.Max = max;
        }

        public void addBool(string name, string hint, string prompt, bool def)
            => add(name, CPLLCSDKOptionKind.Bool, hint, prompt, def, false, false);

        /// <summary>A hidden slot whose value is kept in the host's store.</summary>
        public void addSaved(string name, string def) => add(name, CPLLCSDKOptionKind.Saved, null, null, def, false, true);

        public void addAsLights() => addBool(asLights, text("asLightsHint"), text("asLightsPrompt"), false);
        public void addNativeSensors() => addBool(nativeSensors, text("nativeSensorsHint"), text("nativeSensorsPrompt"), false);

        public string getString(string name) => Values.TryGetValue(name, out object v) ? v as string ?? v?.ToString() : null;

        /// <summary>The number set, or the option's default when the value is not a number.</summary>
        public long getLong(string name) => Values.TryGetValue(name, out object v) && v is long n ? n : (long)option(name).Default;

        public bool getBool(string name) => Values.TryGetValue(name, out object v) && v is bool b && b;

        public T getSaved<T>(string name, T def)
        {
            string s = store?.getValue(name);
            if (s == null) return def;
            return typeof(T) == typeof(string) ? (T)(object)s : JsonConvert.DeserializeObject<T>(s);
        }

        public void storeSaved<T>(string name, T value, DataDrivenConfigurationController controller)
            => controller.setValue(name, value is string s ? s : JsonConvert.SerializeObject(value));

        List<string[]> pairs(string name)
        {
            string s = getSaved<string>(name, null);
            return string.IsNullOrEmpty(s) ? new List<string[]>() : JsonConvert.DeserializeObject<List<string[]>>(s);
        }

        /// <summary>The newest value saved in the slot for source, or empty.</summary>
        public string getSavedNewestFor(string name, string source)
        {
            lock (this)
                return pairs(name).FirstOrDefault(p => string.Equals(p[0], source, StringComparison.OrdinalIgnoreCase))?[1] ?? string.Empty;
        }

        /// <summary>Puts (source, value) first in the slot and drops the source's older entries.</summary>
        public void storeSavedLaterFor(string name, string source, string value, DataDrivenConfigurationController controller)
        {
            lock (this)
            {
                List<string[]> list = pairs(name);
                list.RemoveAll(p => string.Equals(p[0], source, StringComparison.OrdinalIgnoreCase));
                list.Insert(0, new[] { source, value });
                storeSaved(name, JsonConvert.SerializeObject(list), controller);
            }
        }
    }
}
