using System;

namespace COM.Dynamsoft.SCM.Framework
{
    /// <summary>
    /// The server's address and ports, as ServerConfigure.xml beside the program gives them.
    /// </summary>
    public class ServerConfigure
    {
        public string m_strServerIP = "";
        public int m_iHTTPPort = 0;
        public int m_iHTTPSSLPort = 0;
        public int m_iSocketPort = 0;
        public int m_iSocketSSLPort = 0;
    }
}
