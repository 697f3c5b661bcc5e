/*
 * Describes one device attribute: its place on the device (endpoint, endpoint type, function), its
 * code, data type, unit, access flags, numeric limits and enum names. parse builds a descriptor
 * from one trait object, reading the spec or attributes block and falling back between alternate
 * key names. Path gives the key under which AqaraState stores the attribute's value, and valueOf
 * and keyOf translate between enum values and their names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
  public class AqaraTrait
  {
    private int anz;
    private string aoa = string.Empty;
    private string aob = string.Empty;
    private string aoc = string.Empty;
    private string aod = string.Empty;
    private string aoe = string.Empty;
    /// <summary>
    /// Readable and reported default to true and writable to false, the same defaults parse applies
    /// when the spec omits them.
    /// </summary>
    private bool aof = true;
    private bool aog;
    private bool aoh = true;
    private double? aoi;
    private double? aoj;
    private double? aok;
    /// <summary>
    /// Enum table from the raw value text to its name, e.g. "1" to "On".
    /// </summary>
    private Dictionary<string, string> aol = new Dictionary<string, string>();

    public int Endpoint
    {
      get => this.anz;
      set => this.anz = value;
    }

    public string EndpointType
    {
      get => this.aoa;
      set => this.aoa = value;
    }

    public string Function
    {
      get => this.aob;
      set => this.aob = value;
    }

    public string Code
    {
      get => this.aoc;
      set => this.aoc = value;
    }

    public string Type
    {
      get => this.aod;
      set => this.aod = value;
    }

    public string Unit
    {
      get => this.aoe;
      set => this.aoe = value;
    }

    public bool isReadable
    {
      get => this.aof;
      set => this.aof = value;
    }

    public bool isWritable
    {
      get => this.aog;
      set => this.aog = value;
    }

    public bool isReported
    {
      get => this.aoh;
      set => this.aoh = value;
    }

    public double? Min
    {
      get => this.aoi;
      set => this.aoi = value;
    }

    public double? Max
    {
      get => this.aoj;
      set => this.aoj = value;
    }

    public double? Step
    {
      get => this.aok;
      set => this.aok = value;
    }

    public Dictionary<string, string> Enums
    {
      get => this.aol;
      set => this.aol = value;
    }

    public string Path => AqaraTrait.path(this.Endpoint, this.Function, this.Code);

    public override string ToString()
    {
      return string.Format("{0} type={1} unit={2} r={3} w={4} min={5} max={6} step={7} enums={8}", this.Path, this.Type, this.Unit, this.isReadable, this.isWritable, this.Min, this.Max, this.Step, this.Enums.Count);
    }

    /// <summary>
    /// Joins the three parts with double colons, e.g. endpoint 2, function "switch" and code "on"
    /// give "2::switch::on"; this is the key AqaraState's value store uses.
    /// </summary>
    public static string path(int endpoint, string function, string code) => $"{endpoint}::{function}::{code}";

    /// <summary>
    /// Returns null when t is null or has no code. Reads spec, else attributes, else an empty
    /// object, so every flag and limit falls back to its default. type, min and max also try
    /// dataType, minValue and maxValue. An enum entry needs both a value and a name, a later
    /// duplicate overwrites an earlier one, and numeric values are keyed by their invariant text,
    /// e.g. 1 as "1".
    /// </summary>
    public static AqaraTrait parse(
      JObject t,
      int endpoint,
      string endpointType,
      string function)
    {
      string code = AqaraState.text(t?["code"]);
      if (string.IsNullOrEmpty(code))
        return null;
      JObject spec = (t["spec"] ?? t["attributes"]) as JObject ?? new JObject();
      AqaraTrait trait = new AqaraTrait()
      {
        Endpoint = endpoint,
        EndpointType = endpointType ?? string.Empty,
        Function = function ?? string.Empty,
        Code = code,
        Type = AqaraState.text(spec["type"]) ?? AqaraState.text(spec["dataType"]) ?? string.Empty,
        Unit = AqaraState.text(spec["unit"]) ?? string.Empty,
        isReadable = AqaraState.flag(spec["readable"]).GetValueOrDefault(true),
        isWritable = AqaraState.flag(spec["writable"]).GetValueOrDefault(),
        isReported = AqaraState.flag(spec["reportable"]).GetValueOrDefault(true),
        Min = AqaraState.number(spec["min"] ?? spec["minValue"]),
        Max = AqaraState.number(spec["max"] ?? spec["maxValue"]),
        Step = AqaraState.number(spec["step"])
      };
      JArray enums = (spec["enums"] ?? spec["values"]) as JArray;
      if (enums != null)
      {
        foreach (JObject item in enums.OfType<JObject>())
        {
          string key = AqaraState.text(item["value"]);
          string name = AqaraState.text(item["name"]);
          if (key != null && name != null)
            trait.Enums[key] = name;
        }
      }
      return trait;
    }

    /// <summary>
    /// Tries each word in turn against every enum name as a case-insensitive substring and returns
    /// the value of the first match; with {"0": "Off", "1": "On"}, valueOf("on") skips "Off" and
    /// returns "1". Returns null when nothing matches.
    /// </summary>
    public string valueOf(params string[] words)
    {
      foreach (string word in words)
      {
        foreach (KeyValuePair<string, string> pair in this.Enums)
        {
          if (pair.Value.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
            return pair.Key;
        }
      }
      return null;
    }

    /// <summary>
    /// Maps a raw value to its enum name and returns the input unchanged when it is null or not in
    /// the table, e.g. "1" gives "On" but "7" gives "7".
    /// </summary>
    public string keyOf(string value)
    {
      string name;
      if (value == null || !this.Enums.TryGetValue(value, out name))
        return value;
      return name;
    }
  }
}
