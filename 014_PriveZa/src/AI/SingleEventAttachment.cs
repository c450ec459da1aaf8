using System.Runtime.CompilerServices;
using System;
namespace PriveZa.AI
{
    /// <summary>
    /// Idempotent subscription to one event source across enable/disable
    /// cycles: Attach is a no-op while attached, Detach is a no-op while
    /// detached.
    /// </summary>
    internal sealed class SingleEventAttachment
    {
        internal bool IsAttached { get; private set; }

        /// <summary>Runs `subscribe` once per attach cycle; returns whether it ran.</summary>
        internal bool Attach(Action subscribe)
        {
            if (subscribe == null)
            {
                throw new ArgumentNullException(nameof(subscribe));
            }
            if (IsAttached)
            {
                return false;
            }
            // The subscribe call runs before the flag is set, so a subscribe that throws leaves
            // the attachment detached.
            subscribe();
            IsAttached = true;
            return true;
        }

        /// <summary>Runs `unsubscribe` once per detach cycle; returns whether it ran.</summary>
        internal bool Detach(Action unsubscribe)
        {
            if (unsubscribe == null)
            {
                throw new ArgumentNullException(nameof(unsubscribe));
            }
            if (!IsAttached)
            {
                return false;
            }
            unsubscribe();
            IsAttached = false;
            return true;
        }
    }
}
