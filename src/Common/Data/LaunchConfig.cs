/*
 * Models the launch config JSON; ToJson writes it back with Json.NET's default settings.
 */
using Newtonsoft.Json;

namespace Amazon.Fuel.Common.Data
{
    /// <summary>
    /// A game's launch configuration, read from JSON.
    /// </summary>
    public class LaunchConfig
    {
        public class MainCommand
        {
            public string Command { get; set; }
            /// <summary>
            /// Defaults to an empty array, so a config that omits Args yields no arguments instead
            /// of null.
            /// </summary>
            public string[] Args { get; set; } = new string[0];
            public string WorkingSubdirOverride { get; set; }
            public string PostRunLink { get; set; }
        }

        public MainCommand Main { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
