/*
 * Raises a process-wide static event; Fire copies the delegate first, so a concurrent unsubscribe
 * cannot null it mid-call.
 */
using System;

namespace RENBEVIA.Shared
{
    public static class SettingsChangedEvent
    {
        public static event EventHandler MyEvent;

        public static void Fire(object sender, EventArgs args)
        {
            var e = MyEvent;
            if (e != null) e(sender, args);
        }
    }
}
