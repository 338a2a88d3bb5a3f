/*
 * Static helpers that forward a message to AlertPopup with an empty title, passing a caller-chosen
 * time, a zero time, or a zero time plus no and yes callbacks.
 */
using System;
using UIBits.Controls;

namespace Compliance.Popups
{
    public class UserAlerts
    {
        public UserAlerts()
        {
        }
        public static void AlertUser(string message, int time = 5)
        {
            // Don't wait
            AlertPopup.ShowAlert(string.Empty, message, time);
        }

        public static void AlertUserWait(string message)
        {
            AlertPopup.ShowAlert(string.Empty, message, 0);
        }

        public static void DecisionUser(string message, Action NoAction, Action YesAction)
        {
            AlertPopup.ShowAlertYesNo(string.Empty, message, 0, NoAction, YesAction);
        }
    }
}
