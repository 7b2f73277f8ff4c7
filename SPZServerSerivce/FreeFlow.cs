using System.Collections.Generic;
using SPZCommons;

namespace SPZServerSerivce
{
    /// <summary>
    /// Base of the camera lanes (DahuaCamera_inp): an Input whose plates come from its cameras, with
    /// the ItcCamera of each relay-output camera by camera id (made on the lane's first settings).
    /// </summary>
    abstract class FreeFlow : Input
    {
        protected Dictionary<string, Camera> m_cameras;
    }
}
