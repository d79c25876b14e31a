namespace SmartLibrary.NetCore
{
    /// <summary>
    /// Filter level of a request. None is what an attribute that sets no level holds, so the
    /// configured level stays in force. The last three are other names the library's own
    /// controllers use for the same levels.
    /// </summary>
    public enum AuthFilterLevel
    {
        None = 0,
        AllowAll = 1,
        Standard = 2,
        Professional = 3,
        Enterprise = 4,
        ThrottleOnly = 5,

        Anonymous = AllowAll,
        Limited = ThrottleOnly,
        ActionLevel = Enterprise
    }

    /// <summary>
    /// Tells which requests the authorization middleware filters; Always is the default.
    /// </summary>
    public enum AuthFilterType
    {
        Always = 0,
        OnlyWithAttribute = 1,
        SmartAttributeOnly = 2,
        Never = 3,
        PassAllRequests = 4
    }
}
