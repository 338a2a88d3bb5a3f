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

        public static DateTime TimeStampToDateTime(uint time)
        {
            var converted = new DateTime(2010, 1, 1); 

            // A TimeSpan tick is 100 nanoseconds, so multiplying by 10000000 turns seconds into
            // ticks.
            return converted.Add (new TimeSpan(time * 10000000));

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
