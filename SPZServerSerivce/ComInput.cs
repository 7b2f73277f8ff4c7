/*
 * Declares ComInput, which adds no members or behavior to GeneralInput.
 */
using static SPZCommons.ServerCommon;

namespace SPZServerSerivce{
    class ComInput : GeneralInput {
        public ComInput() {
           
        }
    }
}
