namespace MelviRix.Data.Core
{
    /// <summary>
    /// State of a point; it is the high byte of a status word whose low byte is the alarm.
    /// </summary>
    public enum DataStatus
    {
        Normal = 0,
        NoData = 3,
        Lack = 10
    }
}
