/*
 * Holds constant metric source and counter names; the tests see LaunchResultDetail recorded as a
 * source.
 */
namespace Amazon.Fuel.Common.Resources
{
    public static class MetricStrings
    {
        public const string SOURCE_LaunchResultDetail = "LaunchResultDetail";
        public const string SOURCE_LaunchGame = "LaunchGame";
        public const string METRIC_LaunchDeelevationFailure = "LaunchDeelevationFailure";
    }
}
