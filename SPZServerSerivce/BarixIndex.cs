/*
 * Pairs a barix number with an input index and input type, carrying its own lock object.
 */
using System.Windows.Forms;


namespace SPZServerSerivce
{
    public struct BarixIndex
    {
        public int m_barixIndex;
        public int m_inputIndex;
        public int m_inputType;
        public object m_lockObject;
        public BarixIndex(int barix, int index, int inputType = 0)
        {
            m_barixIndex = barix;
            m_inputIndex = index;
            m_inputType = inputType;
            // Copies of the struct share this same lock reference, while a default value built
            // without this constructor has a null lock.
            m_lockObject = new object();
        }
    }
}
