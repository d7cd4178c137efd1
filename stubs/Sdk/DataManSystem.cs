// Stand-in: a small working replacement for the reader SDK's system class, written for this
// project from what src/ calls. It is not the SDK.
//
// Wire format, shared with the stand-in reader in stubs/Reader: a command is one ASCII line ending
// in CR LF; a command with data is followed by exactly those bytes. The reader sends lines ending
// in CR LF: one reply to each command, "OK" or "OK <text>" on success and "ERROR <text>" on
// failure, and status events, "EVENT <xml on one line>".
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Cognex.DataMan.SDK
{
    ///<summary>
    ///Whether a DataManSystem is connected.
    ///</summary>
    public enum ConnectionState
    {
        Disconnected,
        Connected
    };

    ///<summary>
    ///Carries the XML text of one status event.
    ///</summary>
    public class StatusEventArrivedEventArgs : EventArgs
    {
        ///<summary>
        ///Construct the args for the event's XML text.
        ///</summary>
        public StatusEventArrivedEventArgs(string aStatusEventData)
        {
            StatusEventData = aStatusEventData;
        }

        ///<summary>
        ///The event's XML text.
        ///</summary>
        public string StatusEventData { get; private set; }
    };

    ///<summary>
    ///Thrown when the connection is lost or closed while a command waits.
    ///</summary>
    public class SystemDisconnectedException : Exception
    {
        ///<summary>
        ///Construct the exception.
        ///</summary>
        public SystemDisconnectedException() : base("The connection to the reader was closed")
        {
        }
    };

    ///<summary>
    ///Handles a status event.
    ///</summary>
    public delegate void StatusEventArrivedHandler(object sender, StatusEventArrivedEventArgs args);

    ///<summary>
    ///A connection to one reader: sends commands and raises the reader's status events.
    ///</summary>
    public class DataManSystem
    {
        //==================================================================
        #region public methods
        // =================================================================

        ///<summary>
        ///Construct a system that connects through aConnector.
        ///</summary>
        public DataManSystem(ISystemConnector aConnector)
        {
            m_Connector = aConnector;
        }

        ///<summary>
        ///Raised on the reading thread for each status event that the reader sends.
        ///</summary>
        public event StatusEventArrivedHandler StatusEventArrived;

        ///<summary>
        ///Raised once when a connection that was up goes down, from either side.
        ///</summary>
        public event EventHandler SystemDisconnected;

        ///<summary>
        ///Whether the system is connected.
        ///</summary>
        public ConnectionState State { get { return m_State; } }

        ///<summary>
        ///Opens the connection and starts the thread that reads what the reader sends.
        ///</summary>
        public void Connect()
        {
            m_Stream = m_Connector.Connect();
            m_State = ConnectionState.Connected;
            Thread reader = new Thread(ReadWorker);
            reader.IsBackground = true;
            reader.Start();
        }

        ///<summary>
        ///Sends a command and waits at most aTimeoutMs for its reply.
        ///</summary>
        public void SendCommand(string aCommand, int aTimeoutMs)
        {
            Send(aCommand, null, aTimeoutMs);
        }

        ///<summary>
        ///Sends a command followed by aData and waits for its reply.
        ///</summary>
        public void SendCommand(string aCommand, byte[] aData)
        {
            Send(aCommand, aData, Timeout.Infinite);
        }

        ///<summary>
        ///Closes the connection; does nothing when not connected. It may be called from a
        ///StatusEventArrived handler.
        ///</summary>
        public void Disconnect()
        {
            // Events are raised under m_Lock, so once the state is set here no status event
            // follows, and a waiting command only wakes after SystemDisconnected.
            lock (m_Lock)
            {
                if (m_State != ConnectionState.Connected)
                    return;
                m_State = ConnectionState.Disconnected;
                m_Connector.Disconnect();
                if (SystemDisconnected != null)
                    SystemDisconnected(this, EventArgs.Empty);
                Monitor.PulseAll(m_Lock);
            }
        }
        #endregion

        //==================================================================
        #region private methods
        // =================================================================

        private void Send(string aCommand, byte[] aData, int aTimeoutMs)
        {
            lock (m_Lock)
            {
                if (m_State != ConnectionState.Connected)
                    throw new SystemDisconnectedException();
                m_Reply = null;
            }

            // The payload is written outside m_Lock so that the reading thread keeps raising
            // events, and Disconnect can close the stream under a blocked write.
            try
            {
                byte[] line = Encoding.ASCII.GetBytes(aCommand + "\r\n");
                m_Stream.Write(line, 0, line.Length);
                if (aData != null)
                    m_Stream.Write(aData, 0, aData.Length);
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
            {
                Disconnect();
                throw new SystemDisconnectedException();
            }

            lock (m_Lock)
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (m_Reply == null)
                {
                    if (m_State != ConnectionState.Connected)
                        throw new SystemDisconnectedException();
                    int left = Timeout.Infinite;
                    if (aTimeoutMs != Timeout.Infinite)
                    {
                        left = aTimeoutMs - (int)watch.ElapsedMilliseconds;
                        if (left <= 0)
                            throw new TimeoutException("No reply to " + aCommand);
                    }
                    Monitor.Wait(m_Lock, left);
                }
                if (m_Reply.StartsWith("ERROR"))
                    throw new InvalidOperationException("The reader refused " + aCommand + ": " + m_Reply.Substring(5).Trim());
            }
        }

        // Run by the reading thread: replies wake the waiting command, status events are raised.
        private void ReadWorker()
        {
            StreamReader reader = new StreamReader(m_Stream, Encoding.ASCII);
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (m_Lock)
                    {
                        if (m_State != ConnectionState.Connected)
                            return;
                        if (line.StartsWith("EVENT "))
                        {
                            if (StatusEventArrived != null)
                                StatusEventArrived(this, new StatusEventArrivedEventArgs(line.Substring(6)));
                        }
                        else
                        {
                            m_Reply = line;
                            Monitor.PulseAll(m_Lock);
                        }
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
            {
            }
            Disconnect();
        }
        #endregion

        //==================================================================
        #region private members
        // =================================================================

        private readonly object m_Lock = new object();
        private ISystemConnector m_Connector;
        private Stream m_Stream;
        private ConnectionState m_State = ConnectionState.Disconnected;
        private string m_Reply;

        #endregion
    }
}
