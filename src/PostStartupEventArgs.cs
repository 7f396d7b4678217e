using System;
using System.Runtime.InteropServices;

namespace IXVEVO.PdsmqManaged.Extra.Tracking
{
    /// <summary>
    /// Event arguments classes for the post startup event.
    /// </summary>
    [ComVisible(false)]
    public sealed class PostStartupEventArgs : EventArgs
    {
        /// <summary>
        /// Get the context.
        /// </summary>
        public object Context { get; private set; }

        /// <summary>
        /// Internal, so only this assembly raises the event; context defaults to null when omitted.
        /// </summary>
        internal PostStartupEventArgs(
            object context = null
        )
        {
            Context = context;
        }

        public override string ToString()
        {
            // Doubled braces print as literal braces; a null Context formats as an empty string,
            // giving "{PostStartupEventArgs: Context=}".
            return string.Format(
                "{{PostStartupEventArgs: " +
                    "Context={0}" +
                "}}",
                Context
            );
        }
    }
}
