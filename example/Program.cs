// The host's part, and no more: creates the platform as a Crestron controller would, sets the
// options given as name=value, runs the application step and a link step, then passes typed
// commands to the paired devices and prints their changes.
using System;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Aqara.Platform;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform.Interfaces;
using ApplyAction = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

public static class Program
{
    public static void Main(string[] args)
    {
        DataDrivenConfigurationController controller = new DataDrivenConfigurationController("host-saved.json");
        using Platform platform = new Platform(new DriverControllerCreationArgs(controller, Console.WriteLine),
                                               new DriverImplementationResources());
        // Both callbacks are set before any option or step, so errors and device changes raised
        // while the steps run are printed too.
        platform.errorShown = e => Console.WriteLine("error: " + e);
        platform.deviceChanged = d => Console.WriteLine("changed: " + d);
        foreach (string a in args)
        {
            // Each argument splits at its first '=': "region=eu" gives name "region" and value
            // "eu", and "a=b=c" gives "a" and "b=c". An argument without '=' makes eq -1, and
            // Substring then throws before any step runs.
            int eq = a.IndexOf('=');
            platform.setValue(a.Substring(0, eq), a.Substring(eq + 1));
        }
        // Hidden options are left out. The item list and the range are added only when present,
        // and the range only when Max exceeds Min, so bounds of 0 and 0 print no range.
        foreach (var o in platform.Options.Where(o => !o.Hidden))
            Console.WriteLine($"option {o.Step}/{o.Name} \"{o.Prompt}\" {o.Kind} default={o.Default}"
                              + (o.Items != null ? " of " + string.Join(",", o.Items) : "")
                              + (o.Max > o.Min ? $" from {o.Min} to {o.Max}" : "") + (o.Required ? " required" : ""));
        // The application step runs before the feedback link step, and report after each prints
        // what that step left flagged and paired.
        platform.apply(ApplyAction.Opening, Strings.application);
        report(platform);
        platform.apply(ApplyAction.BeginningFeedbackLinkStep, Strings.application);
        report(platform);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splitting drops empty entries, so "  lamp1   on " gives ["lamp1", "on"] and a blank
            // line is skipped.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            // "list" is tested before any device lookup, so a device whose ID is "list" cannot be
            // addressed.
            if (w[0] == "list") { report(platform); continue; }
            IPlatformExtension p = platform.Paired.FirstOrDefault(d => d.Device.ID == w[0]);
            try
            {
                // Numbers parse with the invariant culture, so 0.5 and not 0,5. A bad number
                // throws FormatException, and a verb given too few numbers throws
                // IndexOutOfRangeException; both are caught below as a bad command. An ID with no
                // match, a missing verb, or false from command prints unknown.
                if (p == null || w.Length < 2 || !command(p, w[1], w.Skip(2).Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray()))
                    Console.WriteLine("unknown: " + line);
            }
            catch (Exception ex) { Console.WriteLine("bad command: " + ex.Message); }
        }
    }

    static void report(Platform platform)
    {
        foreach (var f in platform.Flagged)
            Console.WriteLine($"flagged {f.Key}: {f.Value}");
        foreach (IPlatformExtension p in platform.Paired)
            Console.WriteLine("paired: " + p);
    }

    /// <summary>
    /// Cases are tried in order on the pair of device type and verb. A verb that its type lacks,
    /// such as level on a relay, falls to default and gives false. Casts to long truncate, so "cct
    /// 2700.9" sends 2700.
    /// </summary>
    static bool command(IPlatformExtension p, string verb, double[] n)
    {
        switch (p, verb)
        {
            case (CPLLCSDKPairedLight l, "on"): l.on(); return true;
            case (CPLLCSDKPairedLight l, "off"): l.off(); return true;
            case (CPLLCSDKPairedLight l, "level"): l.level(n[0]); return true;
            case (CPLLCSDKPairedLight l, "cct"): l.cct((long)n[0]); return true;
            case (CPLLCSDKPairedLight l, "hsv"): l.hsv(n[0], n[1]); return true;
            case (CPLLCSDKPairedLight l, "rgb"): l.rgb((long)n[0], (long)n[1], (long)n[2]); return true;
            case (CPLLCSDKPairedRelay r, "on"): r.on(); return true;
            case (CPLLCSDKPairedRelay r, "off"): r.off(); return true;
            case (CPLLCSDKPairedShade s, "open"): s.open(); return true;
            case (CPLLCSDKPairedShade s, "close"): s.close(); return true;
            case (CPLLCSDKPairedShade s, "stop"): s.stop(); return true;
            case (CPLLCSDKPairedShade s, "position"): s.position(n[0]); return true;
            default: return false;
        }
    }
}
