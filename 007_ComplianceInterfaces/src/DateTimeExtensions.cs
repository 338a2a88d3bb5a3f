/*
 * Converts between DateTime and a uint count of whole seconds from one fixed epoch, which both
 * methods share.
 */
using System;

namespace ComplianceInterfaces
{
    /// <summary>
    /// Date time extensions.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Timestamp to date time.
        /// </summary>
        /// <returns>The to date timestamp.</returns>
        /// <param name="time">Time.</param>

        public static DateTime TimeStampToDateTime(this uint time)
        {
            var converted = new DateTime(2010, 1, 1); 

            return converted.Add (TimeSpan.FromSeconds(time));

        }

        /// <summary>
        /// To the date timestamp.
        /// </summary>
        /// <returns>The date timestamp.</returns>
        /// <param name="dateTime">Date time.</param>

        public static uint ToTimeStamp(this DateTime dateTime)
        {
            // The cast truncates TotalSeconds toward zero, dropping any fraction of a second.
            return (uint)(dateTime - new DateTime(2010, 1, 1)).TotalSeconds;
        }
    }
}
