namespace MelviRix.Data.Core
{
    /// <summary>
    /// Alarm type and value of one alarm level.
    /// </summary>
    public struct AlarmSetting
    {
        public int type;
        public double value;
    }
}
