/*
 * Logging base: w forwards messages to any wEvent subscribers and drops them when there are none.
 * wError reports an exception's message, plus its stack trace while bDebug is set.
 */
using System;

namespace ColorRegUtil
{
    class WBase
    {
        bool bDebug = true;

        public delegate void wDelegate(string s);
        public event wDelegate wEvent;   

        protected void w(string s)
        {
            if (wEvent != null)
            {
                wEvent(s);
            }
        }

        protected void wError(Exception ex)
        {
            w("Error: " + ex.Message);

            if (bDebug)
            {
                w(ex.StackTrace);
            }
        }
    }
}
