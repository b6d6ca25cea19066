namespace Amazon.Fuel.Common.Contracts
{
    /// <summary>
    /// Records metrics counters. The host hands an implementation in.
    /// </summary>
    public interface IMetricsPlugin
    {
        void AddCounter(string source, string metric);
    }
}
