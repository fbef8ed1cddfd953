/*
 * Void callback that reports three flags: started, canceled and succeeded.
 */
namespace MelviRix.Data.Provider
{
    public delegate void EnsureDataExecFinishedHandler(bool started, bool isCanceled, bool succeed);
}
