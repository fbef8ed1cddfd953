using MelviRix.Data.Core;
using System;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Channel of a fast-mode store, whose raw points are read as raw * Scale + Offset.
    /// </summary>
    public class FastChannelData : VirtualChannel
    {
        public double Scale = 1;
        public double Offset = 0;

        internal FastChannelData(int tagIndex, TagInfo tagInfo, long originNo, DateTime originTime, double interval, bool dataStatusExist, IDataProvider provider)
            : base(tagIndex, tagInfo, originNo, originTime, interval, dataStatusExist, provider)
        {
        }
    }
}
