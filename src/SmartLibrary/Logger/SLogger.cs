/*
 * Writes leveled log lines as one JSON object per line, appended to a per-definition, per-day
 * file; callers never see a write failure. Each level method hands its level name and arguments to
 * Write. Write fills any caller field left empty from the logger's LogModel, then serializes the
 * record. It then picks the folder of the definition's LogConfig through LogStatics, or
 * DefaultFolder, creates that folder if needed and appends under a lock that every instance
 * shares. DurationState is a small stopwatch whose milliseconds callers can pass as the duration
 * argument.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using SmartLibrary.Common.Statics;

namespace SmartLibrary.Logger
{
    /// <summary>
    /// Where a log definition writes: its folder.
    /// </summary>
    public class LogConfig
    {
        public string Definition { get; set; }
        public string FolderPath { get; set; }
    }

    /// <summary>
    /// The caller's fields written on every line of a logger.
    /// </summary>
    public class LogModel
    {
        /// <summary>
        /// Used as the line's IP only when a call passes no ip of its own.
        /// </summary>
        public string IPAddress { get; set; }
        /// <summary>
        /// Used only when a call passes userId 0, so a call cannot write 0 over a nonzero model
        /// value.
        /// </summary>
        public int UserId { get; set; }
        public string UserParams { get; set; }
        public string UserAgent { get; set; }
    }

    /// <summary>
    /// Measures elapsed time from its start.
    /// </summary>
    public class DurationState
    {
        /// <summary>
        /// A new Stopwatch is not running; only the constructor starts it.
        /// </summary>
        private readonly Stopwatch watch = new();

        /// <summary>
        /// With start false the watch is never started, so AllMilliseconds returns 0 every time.
        /// </summary>
        public DurationState(bool start)
        {
            if (start) watch.Start();
        }

        /// <summary>
        /// With stop false the watch keeps running, so two calls 50 ms apart return growing values,
        /// e.g. 120 then 170; with stop true every later call returns the same frozen count.
        /// </summary>
        public long AllMilliseconds(bool stop)
        {
            if (stop) watch.Stop();
            return watch.ElapsedMilliseconds;
        }
    }

    /// <summary>
    /// Appends one JSON line per call to the log of its definition: the folder of the LogConfig
    /// registered for it, else DefaultFolder; one file per definition and day. Every method
    /// returns the message, and a failure to write never reaches the caller.
    /// </summary>
    public class SLogger
    {
        /// <summary>
        /// Static, so all SLogger instances in the process take turns appending; it does not
        /// coordinate separate processes writing the same file.
        /// </summary>
        private static readonly object writeLock = new();
        /// <summary>
        /// Ignore drops a property that loops back to an object already being written, and the
        /// Error handler marks each serialization error handled, so Json.NET skips the failing
        /// member instead of abandoning the whole line.
        /// </summary>
        private static readonly JsonSerializerSettings settings = new() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, Error = (_, e) => e.ErrorContext.Handled = true };

        /// <summary>
        /// Serves both as the key passed to LogStatics.GetLogConfig and as the prefix of the file
        /// name.
        /// </summary>
        private readonly string definition;
        /// <summary>
        /// May be null; each fallback reads it with ?., so a logger without a model writes null or
        /// 0 for the missing fields.
        /// </summary>
        private readonly LogModel model;

        /// <summary>
        /// Folder of definitions that have no LogConfig.
        /// </summary>
        public static string DefaultFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Logs");

        public SLogger(string definition, LogModel model = null)
        {
            this.definition = definition;
            this.model = model;
        }

        /// <summary>
        /// Every level method is the same pass-through to Write and differs only in the level
        /// string written to the line.
        /// </summary>
        public string Trace(string message, string ip = null, long duration = 0, object values = null, string ua = null, string agent = null, string key = null, object data = null, string referer = null, int userId = 0, string userParams = null, Exception exc = null)
            => Write("Trace", message, ip, duration, values, ua, agent, key, data, referer, userId, userParams, exc);

        public string Info(string message, string ip = null, long duration = 0, object values = null, string ua = null, string agent = null, string key = null, object data = null, string referer = null, int userId = 0, string userParams = null, Exception exc = null)
            => Write("Info", message, ip, duration, values, ua, agent, key, data, referer, userId, userParams, exc);

        public string Success(string message, string ip = null, long duration = 0, object values = null, string ua = null, string agent = null, string key = null, object data = null, string referer = null, int userId = 0, string userParams = null, Exception exc = null)
            => Write("Success", message, ip, duration, values, ua, agent, key, data, referer, userId, userParams, exc);

        public string Process(string message, string ip = null, long duration = 0, object values = null, string ua = null, string agent = null, string key = null, object data = null, string referer = null, int userId = 0, string userParams = null, Exception exc = null)
            => Write("Process", message, ip, duration, values, ua, agent, key, data, referer, userId, userParams, exc);

        public string Error(string message, string ip = null, long duration = 0, object values = null, string ua = null, string agent = null, string key = null, object data = null, string referer = null, int userId = 0, string userParams = null, Exception exc = null)
            => Write("Error", message, ip, duration, values, ua, agent, key, data, referer, userId, userParams, exc);

        public string Critical(string message, string ip = null, long duration = 0, object values = null, string ua = null, string agent = null, string key = null, object data = null, string referer = null, int userId = 0, string userParams = null, Exception exc = null)
            => Write("Critical", message, ip, duration, values, ua, agent, key, data, referer, userId, userParams, exc);

        public string TryCatch(string message, string ip = null, long duration = 0, object values = null, string ua = null, string agent = null, string key = null, object data = null, string referer = null, int userId = 0, string userParams = null, Exception exc = null)
            => Write("TryCatch", message, ip, duration, values, ua, agent, key, data, referer, userId, userParams, exc);

        /// <summary>
        /// The whole body runs inside the try, so a failure in serialization, folder lookup, folder
        /// creation or the append is swallowed the same way.
        /// </summary>
        private string Write(string level, string message, string ip, long duration, object values, string ua, string agent, string key, object data, string referer, int userId, string userParams, Exception exc)
        {
            try
            {
                // Precedence worked through: agent beats ua, which beats model.UserAgent; with
                // model UserId 5, a call with userId 0 writes 5 and one with userId 3 writes 3.
                // The exception is written as its ToString text, stack trace included.
                string line = JsonConvert.SerializeObject(new
                {
                    Time = DateTime.Now,
                    Level = level,
                    Message = message,
                    IP = ip ?? model?.IPAddress,
                    Duration = duration,
                    Values = values,
                    Data = data,
                    Key = key,
                    Agent = agent ?? ua ?? model?.UserAgent,
                    Referer = referer,
                    UserId = userId != 0 ? userId : model?.UserId ?? 0,
                    UserParams = userParams ?? model?.UserParams,
                    Exception = exc?.ToString()
                }, settings);

                // A definition with no registered LogConfig, or one whose FolderPath is null, goes
                // to DefaultFolder.
                string folder = LogStatics.GetLogConfig(definition)?.FolderPath ?? DefaultFolder;
                // CreateDirectory does nothing when the folder already exists, so it is called on
                // every write.
                Directory.CreateDirectory(folder);
                // The local date in yyyyMMdd form starts a new file each day, so a definition
                // "auth" writes "auth-" plus that date plus ".log".
                string path = Path.Combine(folder, $"{definition}-{DateTime.Now:yyyyMMdd}.log");
                // The lock covers only the append; serialization and path work run outside it.
                lock (writeLock)
                    File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
                // Logging must never break the request that logs.
            }
            // The message comes back whether or not the write succeeded, so a caller can log and
            // return or throw the same text in one expression.
            return message;
        }
    }
}
