/*
 * Holds a device's IP, two native handles and two channel counts as settable properties, with no
 * behavior.
 */
using System;

namespace SPZCommons
{
    public class Device
    {
        public IntPtr LoginID { set; get; }
        public IntPtr RealHandle { set; get; }
        public string IP { set; get; }
        public int ChannelCount { set; get; }
        public int ChannelNum { set; get; }

        public Device()
        {

        }
    }
}
