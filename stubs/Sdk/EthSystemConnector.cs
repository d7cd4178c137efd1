// Stand-in: a small working replacement for the reader SDK's network connector, written for this
// project from what src/ calls. It is not the SDK.
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Cognex.DataMan.SDK
{
    ///<summary>
    ///Opens and closes the byte stream to a reader.
    ///</summary>
    public interface ISystemConnector
    {
        ///<summary>
        ///Opens the connection; throws when the reader cannot be reached.
        ///</summary>
        Stream Connect();

        ///<summary>
        ///Closes the connection.
        ///</summary>
        void Disconnect();
    }

    ///<summary>
    ///Connects to a reader over TCP.
    ///</summary>
    public class EthSystemConnector : ISystemConnector
    {
        ///<summary>
        ///Construct a connector for the reader at aAddress:aPort.
        ///</summary>
        public EthSystemConnector(IPAddress aAddress, int aPort)
        {
            m_Address = aAddress;
            m_Port = aPort;
        }

        ///<summary>
        ///Opens the TCP connection.
        ///</summary>
        public Stream Connect()
        {
            m_Client = new TcpClient(m_Address.AddressFamily);
            m_Client.Connect(m_Address, m_Port);
            return m_Client.GetStream();
        }

        ///<summary>
        ///Closes the TCP connection.
        ///</summary>
        public void Disconnect()
        {
            // Shutdown wakes a thread blocked reading the socket before it is closed.
            try
            {
                m_Client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            m_Client.Close();
        }

        private IPAddress m_Address;
        private int m_Port;
        private TcpClient m_Client;
    }
}
