using System;
using System.Collections.Generic;
using System.Linq;
using SPZCommons;

namespace SPZServerSerivce
{
    /// <summary>
    /// Base of the inputs whose plates the camera reads (DahuaCameraInput): the plates passed lately,
    /// by the time each was first seen (oldest first), and the state of the last plate.
    /// </summary>
    abstract class FreeFlowInput : GeneralInput
    {
        protected PlateInfo m_lastPlate;
        protected bool m_bLastWasSave;
        protected int m_bLastCount;
        protected SortedDictionary<DateTime, string> PlateStack = new SortedDictionary<DateTime, string>();

        public FreeFlowInput(string inputName, ESPZEngineVersion engineVersion, EngineSettings engineSettings)
            : base(inputName, engineVersion, engineSettings)
        {
        }

        /// <summary>
        /// A lane writes its pass in its own DoSave (DahuaCameraInput); the base writes nothing.
        /// </summary>
        protected virtual bool DoSave(PlateInfo plate, DateTime time, int emergency, ref bool bpriority, bool doSecImage = true)
        {
            return false;
        }

        /// <summary>
        /// The gate did not open for the last plate: it counts as not passed, so its next read is
        /// not held back as a repeat (its entry, the newest, leaves PlateStack).
        /// </summary>
        public void ResetSaveInCaseOfFailure()
        {
            m_bLastWasSave = false;
            if (PlateStack.Count > 0)
                PlateStack.Remove(PlateStack.Keys.Last());
        }
    }
}
