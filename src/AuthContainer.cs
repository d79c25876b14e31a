/*
 * Shared static authorization state for the library, including the Configuration object that the
 * middleware reads.
 */
using SmartLibrary.Models;

namespace SmartLibrary.NetCore
{
    public static class AuthContainer
	{
        /// <summary>
        /// It has no initializer, so it stays null until something assigns it.
        /// </summary>
        public static List<ProcessModel> SystemProcesses { get; set; }
        public static string Schema { get; set; } = "sAuth";

        /// <summary>
        /// --------------------------------------------------
        /// Profile Component Configuration Settings
        /// --------------------------------------------------
        /// </summary>
        public static AuthConfig Configuration { get; set; } = new AuthConfig
		{
        };
    }
}
