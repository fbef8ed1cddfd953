namespace MelviRix.Data.Core
{
    /// <summary>
    /// Description of one recorded channel.
    /// </summary>
    public class TagInfo
    {
        public ChannelInfo channelInfo;
        public int dataType;
    }
}
