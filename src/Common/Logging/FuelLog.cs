/*
 * Appends a destructuring placeholder to each message, so the data object is logged as structured
 * properties rather than by ToString.
 */
using System;
using Serilog;

namespace Amazon.Fuel.Logging
{
    /// <summary>
    /// Writes a message with a data object, destructured, through Serilog's static Log.
    /// </summary>
    public static class FuelLog
    {
        /// <summary>
        /// The leading space parts the placeholder from the message; if a message holds template
        /// holes of its own, data binds to the first of them.
        /// </summary>
        private const string DataTemplate = " {@Data}";

        public static void Info(string message, object data)
        {
            Log.Information(message + DataTemplate, data);
        }

        public static void Warn(string message, object data)
        {
            Log.Warning(message + DataTemplate, data);
        }

        public static void Error(string message, object data)
        {
            Log.Error(message + DataTemplate, data);
        }

        public static void Error(Exception exception, string message, object data)
        {
            Log.Error(exception, message + DataTemplate, data);
        }
    }
}
