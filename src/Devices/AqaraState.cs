/*
 * Keeps one device's identity fields, its list of AqaraTrait descriptors and a lock-guarded
 * dictionary of the latest values keyed by trait path. parse builds the identity from a device
 * JSON object, and traitsOf flattens nested endpoint, function and trait arrays into descriptors
 * for the caller to assign to Traits. take later refreshes the changeable identity fields from a
 * newer parse. set stores incoming values by endpoint, function and code, and the get methods find
 * a trait by code, look up its path and convert the raw token through the static text, number and
 * flag helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
  public class AqaraState
  {
    private int ang;
    /// <summary>
    /// Lock object that guards only the value dictionary below; the Traits list and the identity
    /// fields are read and written without it.
    /// </summary>
    private readonly object amz = new object();
    /// <summary>
    /// Latest raw value for each trait path as built by AqaraTrait.path, e.g. "1::switch::on"; a
    /// key exists only after set has stored a value for it.
    /// </summary>
    private readonly Dictionary<string, JToken> ana = new Dictionary<string, JToken>();
    private string anb = string.Empty;
    private string anc = string.Empty;
    private string ane = string.Empty;
    private string anf = string.Empty;
    private string anh = string.Empty;
    private string ani = string.Empty;
    /// <summary>
    /// A device counts as online until something sets this to false.
    /// </summary>
    private bool anj = true;
    private List<AqaraTrait> ank = new List<AqaraTrait>();

    public string Did
    {
      get => this.anb;
      set => this.anb = value;
    }

    public string ParentDid
    {
      get => this.anc;
      set => this.anc = value;
    }

    public string Name
    {
      get => this.ane;
      set => this.ane = value;
    }

    public string Model
    {
      get => this.anf;
      set => this.anf = value;
    }

    public int ModelType
    {
      get => this.ang;
      set => this.ang = value;
    }

    public string Room
    {
      get => this.anh;
      set => this.anh = value;
    }

    public string Firmware
    {
      get => this.ani;
      set => this.ani = value;
    }

    public bool isOnline
    {
      get => this.anj;
      set => this.anj = value;
    }

    public List<AqaraTrait> Traits
    {
      get => this.ank;
      set => this.ank = value;
    }

    public bool isMatter => Model.StartsWith("lumi.mct", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Model types 1 and 2 mark a hub; any other number, including the default 0 from parse, does
    /// not.
    /// </summary>
    public bool isHub => this.ModelType == 1 || this.ModelType == 2;

    public override string ToString()
    {
      return string.Format("{0} {1} ({2}) traits={3} online={4}", this.Did, this.Name, this.Model, this.Traits.Count, this.isOnline);
    }

    /// <summary>
    /// Returns null for objects, arrays and JSON null, so callers can chain ?? to supply defaults.
    /// Formattable values such as numbers use the invariant culture, so 1.5 gives "1.5" under any
    /// machine locale; booleans are not formattable and fall through to ToString, giving "True" or
    /// "False".
    /// </summary>
    public static string text(JToken t)
    {
      if (!(t is JValue) || t.Type == JTokenType.Null)
        return null;
      object value = ((JValue) t).Value;
      if (value is IFormattable formattable)
        return formattable.ToString(null, CultureInfo.InvariantCulture);
      return value?.ToString();
    }

    /// <summary>
    /// Boolean text maps to 1 or 0 without regard to case, so a JSON true, which text returns as
    /// "True", gives 1.0. Any other text must parse as an invariant-culture float: "21.5" gives
    /// 21.5, but "21,5" gives null.
    /// </summary>
    public static double? number(JToken t)
    {
      string s = AqaraState.text(t);
      if (s == null)
        return null;
      if (s.Equals("true", StringComparison.OrdinalIgnoreCase))
        return 1.0;
      if (s.Equals("false", StringComparison.OrdinalIgnoreCase))
        return 0.0;
      double d;
      if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
        return null;
      return d;
    }

    /// <summary>
    /// Accepts only true or false in any case and the exact strings "1" and "0"; "2" or "1.0" give
    /// null.
    /// </summary>
    public static bool? flag(JToken t)
    {
      string s = AqaraState.text(t);
      if (s == null)
        return null;
      if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1")
        return true;
      if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s == "0")
        return false;
      return null;
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4; missing or
    /// non-numeric input returns otherwise.
    /// </summary>
    public static int integer(JToken t, int otherwise = 0)
    {
      double? n = AqaraState.number(t);
      if (!n.HasValue)
        return otherwise;
      return (int) Math.Round(n.Value);
    }

    /// <summary>
    /// Returns null when o is null or has no non-empty did. Missing text fields become empty
    /// strings and the name is trimmed. online defaults to 1, so an absent flag means online.
    /// Traits stays empty for traitsOf to fill.
    /// </summary>
    public static AqaraState parse(JObject o)
    {
      string did = AqaraState.text(o?["did"]);
      if (string.IsNullOrEmpty(did))
        return null;
      return new AqaraState()
      {
        Did = did,
        ParentDid = AqaraState.text(o["parentDid"]) ?? string.Empty,
        Name = (AqaraState.text(o["name"]) ?? string.Empty).Trim(),
        Model = AqaraState.text(o["model"]) ?? string.Empty,
        ModelType = AqaraState.integer(o["modelType"], 0),
        Room = AqaraState.text(o["room"]) ?? string.Empty,
        Firmware = AqaraState.text(o["firmware"]) ?? string.Empty,
        isOnline = AqaraState.integer(o["online"], 1) != 0
      };
    }

    /// <summary>
    /// Accepts either the endpoint array itself or an object that holds it under endpoints, and
    /// returns an empty list for anything else. Each trait takes its endpoint number, endpoint type
    /// and function name from the enclosing objects. Non-object entries, endpoints without a
    /// functions array and functions without a traits array are skipped, and AqaraTrait.parse drops
    /// traits that have no code.
    /// </summary>
    public static List<AqaraTrait> traitsOf(JToken endpoints)
    {
      List<AqaraTrait> traits = new List<AqaraTrait>();
      JArray list = endpoints as JArray ?? (endpoints as JObject)?["endpoints"] as JArray;
      if (list == null)
        return traits;
      foreach (JObject endpoint in list.OfType<JObject>())
      {
        int id = AqaraState.integer(endpoint["endpoint"], 0);
        string type = AqaraState.text(endpoint["endpointType"]) ?? string.Empty;
        JArray functions = endpoint["functions"] as JArray;
        if (functions == null)
          continue;
        foreach (JObject function in functions.OfType<JObject>())
        {
          string name = AqaraState.text(function["function"]) ?? string.Empty;
          JArray items = function["traits"] as JArray;
          if (items == null)
            continue;
          foreach (JObject item in items.OfType<JObject>())
          {
            AqaraTrait trait = AqaraTrait.parse(item, id, type, name);
            if (trait != null)
              traits.Add(trait);
          }
        }
      }
      return traits;
    }

    /// <summary>
    /// Copies only name, room, firmware, online flag and parent; Did, Model, ModelType, Traits and
    /// the stored values stay as they are, so a refresh keeps current readings. A null argument
    /// does nothing.
    /// </summary>
    public void take(AqaraState s)
    {
      if (s == null)
        return;
      this.Name = s.Name;
      this.Room = s.Room;
      this.Firmware = s.Firmware;
      this.isOnline = s.isOnline;
      this.ParentDid = s.ParentDid;
    }

    /// <summary>
    /// Returns the first trait in list order whose code matches without regard to case. A negative
    /// endpoint matches any endpoint, so if the same code exists on endpoints 1 and 2, the default
    /// call returns whichever comes first in the list.
    /// </summary>
    public AqaraTrait trait(string code, int endpoint = -1)
    {
      return this.Traits.FirstOrDefault(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase) && (endpoint < 0 || t.Endpoint == endpoint));
    }

    public bool has(string code, int endpoint = -1) => this.trait(code, endpoint) != null;

    public List<int> endpointsWith(string code)
    {
      return this.Traits.Where(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase)).Select(t => t.Endpoint).Distinct().OrderBy(e => e).ToList();
    }

    public List<int> Endpoints
    {
      get
      {
        return this.Traits.Select(t => t.Endpoint).Distinct().OrderBy(e => e).ToList();
      }
    }

    /// <summary>
    /// Takes the type from the first trait on that endpoint, or returns empty when no trait has
    /// that endpoint.
    /// </summary>
    public string endpointType(int endpoint)
    {
      return this.Traits.FirstOrDefault(t => t.Endpoint == endpoint)?.EndpointType ?? string.Empty;
    }

    /// <summary>
    /// Stores the value under its path even when no trait has that path, and replaces any earlier
    /// value. Reads look values up by a trait's Path with the dictionary's default case-sensitive
    /// comparison, so endpoint, function and code must match the descriptor exactly.
    /// </summary>
    public void set(int endpoint, string function, string code, JToken value)
    {
      lock (this.amz)
        this.ana[AqaraTrait.path(endpoint, function, code)] = value;
    }

    public bool hasValue(AqaraTrait t)
    {
      if (t == null)
        return false;
      lock (this.amz)
        return this.ana.ContainsKey(t.Path);
    }

    public JToken get(AqaraTrait t)
    {
      if (t == null)
        return null;
      lock (this.amz)
      {
        JToken value;
        return this.ana.TryGetValue(t.Path, out value) ? value : null;
      }
    }

    public JToken get(string code, int endpoint = -1) => this.get(this.trait(code, endpoint));

    public double? getDouble(string code, int endpoint = -1)
    {
      return AqaraState.number(this.get(code, endpoint));
    }

    /// <summary>
    /// Tries three readings in order: a plain flag, then the value's enum name, then a number where
    /// nonzero means true. For example, value "3" with Enums {"3": "Light on"} is not a flag, but
    /// its name contains "on", so the result is true. t is non-null past the first check, because
    /// get returns null for a null trait.
    /// </summary>
    public bool? getBool(string code, int endpoint = -1)
    {
      AqaraTrait t = this.trait(code, endpoint);
      JToken value = this.get(t);
      if (value == null)
        return null;
      bool? f = AqaraState.flag(value);
      if (f.HasValue)
        return f;
      // keyOf returns the enum name for a listed value and the raw text otherwise, so an unlisted
      // string such as "on" is matched directly.
      string name = t.keyOf(AqaraState.text(value)) ?? string.Empty;
      if (name.IndexOf("on", StringComparison.OrdinalIgnoreCase) >= 0)
        return true;
      if (name.IndexOf("off", StringComparison.OrdinalIgnoreCase) >= 0)
        return false;
      double? n = AqaraState.number(value);
      if (!n.HasValue)
        return null;
      return n.Value != 0.0;
    }

    public string getString(string code, int endpoint = -1)
    {
      return AqaraState.text(this.get(code, endpoint));
    }
  }
}
