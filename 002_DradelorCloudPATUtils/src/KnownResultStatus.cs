namespace Dradelor.CloudPAT.Utils
{
    /// <summary>
    /// ResultStatus keys that the code names.
    /// </summary>
    public enum KnownResultStatus
    {
        New = 1,
        WaitingForDispatch = 3
    }
}
