// Stand-in for the Crestron driver SDK (the host program that loads the driver): the creation
// arguments, the host's resources, and the configuration controller with its store of saved values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands a driver it creates: its configuration controller and its log.</summary>
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(DataDrivenConfigurationController controller, Action<string> log)
        {
            ConfigurationController = controller;
            Log = log;
        }
        public DataDrivenConfigurationController ConfigurationController { get; }
        public Action<string> Log { get; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>The host's resources handed to a driver; nothing reads them here.</summary>
    public class DriverImplementationResources { }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>The host's configuration controller: keeps saved values, in a JSON file when given a path.</summary>
    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Opening, Applying, BeginningFeedbackLinkStep, Closing }

        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public DataDrivenConfigurationController(string path = null)
        {
            this.path = path;
            if (path != null && File.Exists(path))
                values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? values;
        }

        /// <summary>The saved value, or null when none.</summary>
        public string getValue(string key)
        {
            lock (values)
                return values.TryGetValue(key, out string v) ? v : null;
        }

        public void setValue(string key, string value)
        {
            lock (values)
            {
                values[key] = value;
                if (path != null)
                    File.WriteAllText(path, JsonSerializer.Serialize(values));
            }
        }
    }
}
