/*
 * Void callback that passes a sender and an Int64 key.
 */
using System;

namespace MelviRix.Data.Provider
{
    public delegate void BlockStatusChangedHandler(object sender, Int64 key);
}
