namespace MelviRix.Data.Core
{
    /// <summary>
    /// A mark on one scan number, belonging to the groups in groupMask.
    /// </summary>
    public struct DataMark
    {
        public long dataNo;
        public long groupMask;
    }
}
