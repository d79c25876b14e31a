/*
 * Holds two settable static strings with defaults: an exception handler path and a log level name.
 */
namespace SmartLibrary.Statics
{
    public static class ExceptionConfigs
    {
        public static string ExceptionHandlerPath { get; set; } = "/error/index";
        public static string ExceptionHandlerLog { get; set; } = "critical";

    }
}
