using System;
using System.IO;
using SPZCommons;
namespace SPZServerSerivce
{
    class Folder
    {
        private string m_folderPath = "";
        public Folder(string folderPath)
        {
            m_folderPath = folderPath;
        }
        public void DeleteInput()
        {
            m_folderPath = "";//lockMonitor patri FF zatial tu netreba 
        }
        public string[] GetFiles() //Get all files in Folder 
        {
            try
            {
                // An empty path, set by DeleteInput, means no folder and returns null, as does any
                // I/O error; callers must handle null.
                if (m_folderPath == "") return null;
                return Directory.GetFiles(m_folderPath, "*.jpg");
            }
            catch (Exception e)
            {
                Logger.Log(e, "");
                return null;
            }
        }
    }//Folder end...
}//namespace end...
