namespace Infrastructure.Common.Enums
{
    public enum LordaliaLogType
    {
        Error,
        GuestAPIUrlError,
        GuestAPIUrlMessage
    }

    public enum LordaliaLogCategory
    {
        Unknown,
        Exception
    }

    /// <summary>
    /// Each API's base address is read from the environment variable of the same name.
    /// </summary>
    public enum APIs
    {
        LogsAPI
    }
}
