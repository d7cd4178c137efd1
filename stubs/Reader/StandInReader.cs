// Stand-in: a plain stand-in for the reader device, for the example and the tests. It serves the
// wire format described in stubs/Sdk/DataManSystem.cs and plays a firmware update; it is not a
// reader and flashes nothing.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn
{
    ///<summary>
    ///Listens at port 1983 and serves one connection after another.
    ///</summary>
    public class StandInReader
    {
        ///<summary>
        ///The port that the updater connects to.
        ///</summary>
        public const int Port = 1983;

        ///<summary>
        ///The seconds to reboot sent with the outcome event.
        ///</summary>
        public const int SecondsToReboot = 30;

        ///<summary>
        ///Construct a reader on aAddress. aOutcome is the status of the outcome event, or
        ///Disconnect to drop the connection during extraction; aDelayMs passes between events.
        ///</summary>
        public StandInReader(IPAddress aAddress, string aOutcome, int aDelayMs)
        {
            m_Listener = new TcpListener(aAddress, Port);
            m_Outcome = aOutcome;
            m_DelayMs = aDelayMs;
        }

        ///<summary>
        ///The last command line received.
        ///</summary>
        public string LastCommand { get; private set; }

        ///<summary>
        ///The data of the last FIRMWARE.LOAD that arrived whole.
        ///</summary>
        public byte[] LastData { get; private set; }

        ///<summary>
        ///Starts listening.
        ///</summary>
        public void Start()
        {
            // Lets a test listen again at once while the last connection is in TIME_WAIT.
            m_Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_Listener.Start();
            m_Thread = new Thread(AcceptWorker);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        ///<summary>
        ///Stops listening once the current connection has been served; one left idle is dropped.
        ///</summary>
        public void Stop()
        {
            m_Listener.Stop();
            // Dropping a connection at once could cut the reply to an update that has just finished.
            if (!m_Thread.Join(5000))
            {
                m_Client.Close();
                m_Thread.Join();
            }
        }

        private void AcceptWorker()
        {
            while (true)
            {
                try
                {
                    m_Client = m_Listener.AcceptTcpClient();
                }
                catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException || exception is InvalidOperationException)
                {
                    return;
                }
                try
                {
                    Serve(m_Client.GetStream());
                }
                catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
                {
                    Console.WriteLine("connection lost: " + exception.Message);
                }
                m_Client.Close();
            }
        }

        private void Serve(NetworkStream aStream)
        {
            string line;
            while ((line = ReadLine(aStream)) != null)
            {
                LastCommand = line;
                Console.WriteLine("> " + line);
                if (line == "GET DEVICE.TYPE")
                    Send(aStream, "OK StandInReader");
                else if (line.StartsWith("FIRMWARE.LOAD "))
                {
                    Load(aStream, int.Parse(line.Split(' ')[1]));
                    return;
                }
                else
                    Send(aStream, "ERROR unknown command");
            }
        }

        // Plays an update: upload, extraction and flashing, then the outcome, and the reboot.
        private void Load(NetworkStream aStream, int aSize)
        {
            byte[] data = new byte[aSize];
            int received = 0;
            int step = Math.Max(1, aSize / 5);
            while (received < aSize)
            {
                int read = aStream.Read(data, received, Math.Min(step, aSize - received));
                if (read == 0)
                    throw new IOException("the connection closed after " + received + " bytes");
                received += read;
                SendEvent(aStream, "Running", "FirmwareFileUpload", received * 100 / aSize, 0, -1, "None");
            }
            LastData = data;
            Console.WriteLine("received " + received + " bytes");

            string[] stages = { "FirmwareFileExtract", "FirmwareFileFlash" };
            for (int stage = 0; stage < stages.Length; ++stage)
            {
                for (int percentage = 0; percentage <= 100; percentage += 25)
                {
                    if (m_Outcome == "Disconnect" && percentage == 50)
                    {
                        Console.WriteLine("dropping the connection");
                        return;
                    }
                    SendEvent(aStream, "Running", stages[stage], percentage, stage + 1, -1, "MorphicFirmware");
                }
            }
            SendEvent(aStream, m_Outcome, "FirmwareFileFlash", 100, 2, SecondsToReboot, "MorphicFirmware");
            Send(aStream, "OK");
        }

        // aDoneStages of the three stages are over; the overall percentage runs across all three.
        private void SendEvent(NetworkStream aStream, string aStatus, string aStage, int aStagePercentage, int aDoneStages, int aSecondsToReboot, string aFileType)
        {
            Thread.Sleep(m_DelayMs);
            int overall = (aDoneStages * 100 + aStagePercentage) / 3;
            Send(aStream, "EVENT <event><firmwareupdateevent>" +
                "<status>" + aStatus + "</status>" +
                "<stage>" + aStage + "</stage>" +
                "<message>" + aStage + " " + aStatus + "</message>" +
                "<stagepercentage>" + aStagePercentage + "</stagepercentage>" +
                "<overallpercentage>" + overall + "</overallpercentage>" +
                "<secondstoreboot>" + aSecondsToReboot + "</secondstoreboot>" +
                "<filetype>" + aFileType + "</filetype>" +
                "</firmwareupdateevent></event>");
        }

        private static void Send(NetworkStream aStream, string aLine)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(aLine + "\r\n");
            aStream.Write(bytes, 0, bytes.Length);
        }

        // Reads byte by byte, so that the data after a command line stays in the stream.
        private static string ReadLine(NetworkStream aStream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = aStream.ReadByte()) != '\n')
            {
                if (b < 0)
                    return null;
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        private TcpListener m_Listener;
        private string m_Outcome;
        private int m_DelayMs;
        private Thread m_Thread;
        private TcpClient m_Client;
    }
}
