/*
 * Declares InputRestrictions, with two private delay fields initialised to zero, and an empty
 * outputRestrictions class.
 */
using System.Net.Sockets;
using System.Configuration.Install;
using System.ServiceProcess;
using SPZCommons;
using System.Data.SqlClient;
using ClosedXML.Excel;
namespace SPZServerSerivce
{
    class InputRestrictions
    {
        private int m_dtbDelay = 0;
        private int m_barixDelay = 0;
    }
   
    class outputRestrictions
    {
    }
}
