using SPZCommons;

namespace SPZServerSerivce
{
    /// <summary>
    /// Free-flow engine: the lane's FreeFlowSettings carry the parking engine's parameters, so the
    /// plate is read from the stream camera's frame as RecogParking reads it.
    /// </summary>
    class RecognFreeFlow : RecogParking
    {
        public RecognFreeFlow(EngineSettings settings)
            : base(AsParkingSettings(settings))
        {
        }

        /// <summary>
        /// Other settings are passed on as they are, and RecogParking takes its defaults for them.
        /// </summary>
        private static EngineSettings AsParkingSettings(EngineSettings settings)
        {
            FreeFlowSettings ff = settings as FreeFlowSettings;
            if (ff == null)
                return settings;
            return new ParkingSettings
            {
                Dt1 = ff.m_dt1, Dt2 = ff.m_dt2, N1 = ff.m_n1, N2 = ff.m_n2,
                MaxPlates = ff.m_maxPlates, EngineName = ff.m_engineName,
                SizeMin = ff.m_size_min, Size = ff.m_size, SizeMax = ff.m_size_max,
                SlopeMin = ff.m_slope_min, Slope = ff.m_slope, SlopeMax = ff.m_slope_max,
                SlantMin = ff.m_slant_min, Slant = ff.m_slant, SlantMax = ff.m_slant_max,
                ImageX = ff.m_imageX, ImageY = ff.m_imageY, Window = ff.m_window
            };
        }
    }
}
