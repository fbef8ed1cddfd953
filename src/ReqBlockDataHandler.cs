/*
 * Hands back bytes through data; the handler may change startNo and endNo, which are passed by
 * reference.
 */
namespace MelviRix.Data.Provider
{
    public delegate bool ReqBlockDataHandler(object sender, ref long startNo, ref long endNo, out byte[] data);
}
