/*
 * Picks whether a launch asks for elevation or runs with the caller's rights.
 */
namespace Amazon.Fuel.Common.Contracts
{
    public enum ELaunchUAC
    {
        runas,
        asInvoker
    }
}
