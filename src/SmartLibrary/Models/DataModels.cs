namespace SmartLibrary.Models
{
    /// <summary>
    /// How SmartData keeps a key: its lifetime and, with AutoRenewal, where an expired value is
    /// fetched again (a request, a SQL query or a file). BackupToLocal keeps a JSON copy that is
    /// read when renewal fails.
    /// </summary>
    public class CacheOptions
    {
        public bool AutoRenewal { get; set; }
        public TimeSpan ExpiryTime { get; set; }
        public TimeSpan? SlidingExpiration { get; set; }
        public bool BackupToLocal { get; set; }
        public RequestModel RenewalRequestInfo { get; set; }
        public SQLRequest RenewalSQLInfo { get; set; }
        public string RenewalFilePath { get; set; }
    }

    public class SQLRequest
    {
        public string ConnectionString { get; set; }
        public string Query { get; set; }
    }

    public class SQLConnectionInfo
    {
        public string ConnectionDefinition { get; set; }
        public string ConnectionString { get; set; }
        public bool IsEncrypted { get; set; }
    }

    /// <summary>
    /// The span between two times, whichever comes first.
    /// </summary>
    public class DateTimeSpan
    {
        public DateTimeSpan(DateTime start, DateTime end)
        {
            TotalTicks = Math.Abs((end - start).Ticks);
        }

        public long TotalTicks { get; set; }
    }
}
