using System;
using System.IO;
using System.Threading;
using System.Security.Principal;
using System.Net;
using System.Text;
using System.Xml;

using Cognex.DataMan.SDK;
using Cognex.DataMan.SetupTool.Utils;

namespace Cognex.DataMan.SetupTool.DmccFirmwareUpdate
{
    ///<summary> 
    ///The DmccFirmwareUpdate class provides the API to
    ///upgrade firmware and boot scripts on a Dataman device. 
    ///The simplest use of this API requires using the constructor to create an 
    ///instance of the firmware updater and the StartFirmwareUpdate
    ///method to upgrade a firmware.  Properly performing a firmware or
    ///boot script update may take several minutes, and interruptions
    ///during this time may leave the device's ability to function 
    ///compromised.  Therefore, applications are encouraged to use the
    ///events and cancel option provided by
    ///this API to ensure that firmware and boot script updates
    ///are carried out in a reliable and informative fashion.
    ///</summary>     
    public class DmccFirmwareUpdate
    {
        //==================================================================
        #region class members
        // =================================================================
        public enum Stage 
        { 
            FirmwareFileExtract = 0, 
            FirmwareFileFlash = 1, 
            FirmwareFileUpload = 2, 
            FirmwareFileUpdate = 3 
        };

        public enum FirmwareFileType
        {
            // no file
            None = 0,
            // morphic bootloader
            MorphicBootloader = 1,
            // morphic boot script
            MorphicBootScript = 2,
            // morphic boot image
            MorphicBootImage = 3,
            // morphic firmware
            MorphicFirmware = 4,
            // falcon startup
            FalconStartup = 5,
            // falcon bootloader
            FalconBootloader = 6,
            // falcon firmware
            FalconFirmware = 7

        };

        public enum DmccEventTaskStatus 
        { 
            Running = 0, 
            CompletedSuccessfully = 1, 
            CompletedWithError = 2, 
            Cancelled = 3,
            // for falcon fixed loader only
            NotEnoughSpace = 4 
        };

        // Data Manager Control Channel port used for the firmware update.
        const int DM9500_FUP_DMCC_PORT = 1983;

        /// <summary>
        /// Construct the updater object.
        /// </summary>
        ///<param name="aFirmwarePath">Firmware path on the local file system.</param>
        ///<param name="aFirmwareBytes">Firmware file contents</param>
        ///<param name="aIpAddress">IP Address of the reader</param>
        public DmccFirmwareUpdate(string aFirmwarePath, byte[] aFirmwareBytes, IPAddress aIpAddress, Logger logger)
        {
            m_FirmwareFileName = aFirmwarePath;
            m_FirmwareBytes = aFirmwareBytes;
            m_IpAddress = aIpAddress;
            _logger = logger;
        }

        //==================================================================
        //                          Events
        //==================================================================

        /// <summary>
        /// Occurs when the firmware update reaches one of lifecycle checkpoints.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Occurs when reader finish update and goes into a reboot cycle.
        /// </summary>
        public event UpdateCompletedEventHandler UpdateCompleted;

        /// <summary>
        /// Occurs when the firmware, boot script update has failed.
        /// </summary>
        public event UpdateFailedEventHandler UpdateFailed;

        /// <summary>
        /// Occurs when the stage, status or file type of a running update changes.
        /// </summary>
        public event MessageArrivedEventHandler MessageArrived;

        #endregion

        //==================================================================
        #region public methods
        // =================================================================

        /// <summary>
        /// Starts firmware update.
        /// </summary>
        public void StartFirmwareUpdate()
        {
            // Both snapshots are reset so percentages start at -1 and the first Running event is
            // treated as new.
            statusEventProperties.Init();
            statusEventPropertiesLast.Init();

            LoggerUtils.Write(
                _logger,
                LogType.ERR,
                this,
                "Starting firmware update to " + m_IpAddress.ToString() + ":" + DM9500_FUP_DMCC_PORT.ToString());

            // The connector is created outside the try block, so an exception from its constructor
            // propagates to the caller instead of raising UpdateFailed.
            m_Connector = new EthSystemConnector(m_IpAddress, DM9500_FUP_DMCC_PORT);

            try
            {
                m_DMSystem = new DataManSystem(m_Connector);
                m_DMSystem.StatusEventArrived += m_DMSystem_StatusEventArrived;
                m_DMSystem.SystemDisconnected += m_DMSystem_SystemDisconnected;
                // Subscriptions come before Connect so no status or disconnect event raised during
                // connection is missed.
                m_DMSystem.Connect();
                // The reply is discarded; this command serves only as a connectivity check, and a
                // timeout after 2000 ms lands in the catch below.
                m_DMSystem.SendCommand("GET DEVICE.TYPE", 2000);
            }
            catch (Exception exception)
            {
                // On a failed connection no worker thread is started, so UpdateFailed is the only
                // notification the caller gets.
                m_State = DmccEventTaskStatus.CompletedWithError;
                if (UpdateFailed != null)
                    EventMarshaller.MarshalEvent(
                       UpdateFailed,
                       new object[2] { this, new UpdateFailedEventArgs(exception) },
                       _logger);

                // Connect may have succeeded before the check failed; the connection is not kept.
                if (m_DMSystem != null && m_DMSystem.State == ConnectionState.Connected)
                    m_DMSystem.Disconnect();

                return;
            }

            // Running is set before the worker starts, so that a Cancel made right after this call
            // is not overwritten.
            m_State = DmccEventTaskStatus.Running;

            // The upload runs on its own thread because SendCommand with the firmware payload
            // blocks until the whole file has been sent.
            m_UploaderThread = new Thread(FirmwareUpdateThreadWorker);
            m_UploaderThread.Name = "Setup Tool Firmware update thread";
            m_UploaderThread.Start();
        }

        /// <summary>
        /// Returns current firmware update status.
        /// </summary>
        public DmccEventTaskStatus State { get { return m_State; } }

        /// <summary>
        /// Returns filename provided when this updater was constructed.
        /// </summary>
        public string FirmwareFileName
        {
            get { return Path.GetFileName(m_FirmwareFileName); }
        }

        /// <summary>
        /// Cancel firmware update.</summary>
        public void Cancel()
        {
            // The state is set before disconnecting so that the disconnect callback, which only
            // reports failures while Running, stays silent.
            m_State = DmccEventTaskStatus.Cancelled;
            LoggerUtils.Write(
                _logger,
                LogType.ERR,
                this,
                "Cancelled firmware update");

            if (m_DMSystem != null && m_DMSystem.State == ConnectionState.Connected)
                m_DMSystem.Disconnect();
        }
        #endregion

        //==================================================================
        #region private methods
        // =================================================================

        // callback for the system's SystemDisconnected event
        void m_DMSystem_SystemDisconnected(object sender, EventArgs args)
        {
            // Only an unexpected disconnect while Running counts as a failure; disconnects after
            // completion, error or cancel are ignored.
            if (m_State == DmccEventTaskStatus.Running)
            {
                m_State = DmccEventTaskStatus.CompletedWithError;

                LoggerUtils.Write(
                    _logger,
                    LogType.ERR,
                    this,
                    "Disconnected during firmware update");

                if (UpdateFailed != null)
                EventMarshaller.MarshalEvent(
                   UpdateFailed,
                   new object[2] { this, new UpdateFailedEventArgs(new SystemDisconnectedException()) },
                   _logger);
            }
        }

        ///<summary>
        /// FirmwareUpdateThreadWorker is the function run by the
        /// m_UploaderThread thread.
        ///</summary>
        private void FirmwareUpdateThreadWorker()
        {
            // The host name lookup and the path handling are inside the try, so that their
            // exceptions are reported as failures rather than ending the process.
            try
            {
                string userName = WindowsIdentity.GetCurrent().Name;
                string hostName = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                // Each quoted field is escaped so that embedded quotes, tabs, newlines, pipes or
                // backslashes cannot split the command line.
                string fileDate = EscapeDmccPayload(File.GetCreationTime(m_FirmwareFileName).ToLongDateString());
                string fileUser = EscapeDmccPayload("SDK_upload_" + userName + "@" + hostName);
                string fileName = EscapeDmccPayload(Path.GetFileName(m_FirmwareFileName));

                string command = "FIRMWARE.LOAD " +                 // creating a new firmware file
                    m_FirmwareBytes.Length + " " +                  // specifying the size of the file
                     "\"" + fileDate + "\" " +                      // date of the file
                     "\"" + fileUser + "\" " +                      // indicating the user and host machine
                     "\"" + fileName + "\"";                        // and the filename, provides clues to sys. tracing

                // Progress and completion are reported through status events.
                m_DMSystem.SendCommand(command, m_FirmwareBytes);
            }

            catch (Exception exception)
            {
                // An exception caused by Cancel closing the connection is expected and is not
                // reported as a failure.
                if (m_State != DmccEventTaskStatus.Cancelled)
                {
                    m_State = DmccEventTaskStatus.CompletedWithError;
                    if (UpdateFailed != null)
                    EventMarshaller.MarshalEvent(
                       UpdateFailed,
                       new object[2] { this, new UpdateFailedEventArgs(exception) },
                       _logger);

                    if (m_DMSystem.State == ConnectionState.Connected)
                    m_DMSystem.Disconnect();
                }
            }
        }

        /// <summary>
        /// Snapshot of the fields parsed from one firmware update status event.
        /// </summary>
        internal struct StatusEventProperties
        {
            internal DmccEventTaskStatus taskStatus;
            internal Stage stageMessageCode;
            internal int stagePercentage;
            internal int overallPercentage;
            internal int secondsToReboot;
            internal FirmwareFileType firmwareFileType;

            public bool Equals(StatusEventProperties other)
            {
                return taskStatus == other.taskStatus &&
                        stageMessageCode == other.stageMessageCode &&
                        stagePercentage == other.stagePercentage &&
                        overallPercentage == other.overallPercentage &&
                        secondsToReboot == other.secondsToReboot &&
                        firmwareFileType == other.firmwareFileType;
            }

            public void Init()
            {
                taskStatus = DmccEventTaskStatus.Running;
                stageMessageCode = Stage.FirmwareFileUpdate;
                // -1 marks a percentage or countdown as not yet reported; the progress event is
                // suppressed while both percentages stay negative.
                stagePercentage = -1;
                overallPercentage = -1;
                secondsToReboot = -1;
                firmwareFileType = FirmwareFileType.None;
            }
        };

        void m_DMSystem_StatusEventArrived(object sender, StatusEventArrivedEventArgs args)
        {
            string statusEventData = args.StatusEventData;
            XmlDocument doc = new XmlDocument();
            // LoadXml sits outside the try, so malformed XML throws out of this handler and leaves
            // the previous snapshot in place.
            doc.LoadXml(statusEventData);

            try
            {
                XmlNode firmwareUpdateEvent = doc.SelectSingleNode("/event/firmwareupdateevent");
                // Children are read by position: 0 status, 1 stage, 3 stage percentage, 4 overall
                // percentage, 5 seconds to reboot, 6 file type. Child 2 is not read.
                statusEventProperties.secondsToReboot = Int32.Parse(firmwareUpdateEvent.ChildNodes[5].InnerText);        // Seconds remaining until reboot due to completed or failed firmware update
                // Enum.Parse accepts either the member name or its numeric value as text.
                statusEventProperties.taskStatus = ((DmccEventTaskStatus)Enum.Parse(typeof(DmccEventTaskStatus), firmwareUpdateEvent.ChildNodes[0].InnerText));
                statusEventProperties.stageMessageCode = ((Stage)Enum.Parse(typeof(Stage), firmwareUpdateEvent.ChildNodes[1].InnerText));
                statusEventProperties.stagePercentage = Int32.Parse(firmwareUpdateEvent.ChildNodes[3].InnerText);
                statusEventProperties.overallPercentage = Int32.Parse(firmwareUpdateEvent.ChildNodes[4].InnerText);
                statusEventProperties.firmwareFileType = ((FirmwareFileType)Enum.Parse(typeof(FirmwareFileType), firmwareUpdateEvent.ChildNodes[6].InnerText));
            }
            catch (Exception exception)
            {
                LoggerUtils.Write(
                    _logger,
                    LogType.ERR,
                    this,
                    exception);
            }

            // The device's reported status overrides any local state, including Cancelled set by
            // Cancel.
            m_State = statusEventProperties.taskStatus;

            switch (m_State)
            {
                case DmccEventTaskStatus.Running:
                    // A message event is raised only when the stage, status or file type differs
                    // from the last one announced.
                    if (!((previousStage == statusEventProperties.stageMessageCode && previousStatus == statusEventProperties.taskStatus) &&
                          previousType == statusEventProperties.firmwareFileType))
                     {
                         previousStage = statusEventProperties.stageMessageCode;
                         previousStatus = statusEventProperties.taskStatus;
                         previousType = statusEventProperties.firmwareFileType;

                         if (MessageArrived != null)
                            EventMarshaller.MarshalEvent(
                               MessageArrived,
                               new object[2] { this, new MessageArrivedEventArgs(statusEventProperties.taskStatus, statusEventProperties.stageMessageCode, statusEventProperties.firmwareFileType) },
                               _logger);
                     }

                    // Progress is raised for every Running event that carries at least one
                    // non-negative percentage, even if the values are unchanged.
                    if (statusEventProperties.overallPercentage >= 0 || statusEventProperties.stagePercentage >= 0)
                    {
                        if (ProgressChanged != null)
                           EventMarshaller.MarshalEvent(
                              ProgressChanged,
                              new object[2] { this, new ProgressChangedEventArgs(statusEventProperties.overallPercentage, statusEventProperties.stagePercentage) },
                              _logger);
                    }
                    break;
                case DmccEventTaskStatus.CompletedSuccessfully:
                    if (UpdateCompleted != null)
                        EventMarshaller.MarshalEvent(
                           UpdateCompleted,
                           new object[2] { this, new UpdateCompletedEventArgs(statusEventProperties.secondsToReboot) },
                           _logger);
                    break;
                case DmccEventTaskStatus.CompletedWithError:
                    if (UpdateFailed != null)
                        EventMarshaller.MarshalEvent(
                           UpdateFailed,
                           new object[2] { this, new UpdateFailedEventArgs(null) },
                           _logger);
                    break;
                case DmccEventTaskStatus.Cancelled:
                    // Failure is reported only while the connection is still open, so a cancel
                    // that has already disconnected produces no second notification.
                    if (m_DMSystem != null && m_DMSystem.State == ConnectionState.Connected)
                    {
                        if (UpdateFailed != null)
                            EventMarshaller.MarshalEvent(
                               UpdateFailed,
                               new object[2] { this, new UpdateFailedEventArgs(null) },
                               _logger);
                    }
                    m_DMSystem.Disconnect();
                    break;
                case DmccEventTaskStatus.NotEnoughSpace:
                    if (UpdateFailed != null)
                        EventMarshaller.MarshalEvent(
                           UpdateFailed,
                           new object[2] { this, new UpdateFailedEventArgs(new OutOfMemoryException("Not enough space on device for firmware extraction")) },
                           _logger);
                    break;
            }
        }
        #endregion
        //==================================================================
        #region private members
        // =================================================================

        private DataManSystem m_DMSystem = null;
        private ISystemConnector m_Connector = null;
        private byte[] m_FirmwareBytes = null;
        private IPAddress m_IpAddress = null;
        private Thread m_UploaderThread;
        private string m_FirmwareFileName;
        private DmccEventTaskStatus m_State;
        StatusEventProperties statusEventProperties = new StatusEventProperties();
        StatusEventProperties statusEventPropertiesLast = new StatusEventProperties();
        FirmwareFileType previousType = FirmwareFileType.None;
        Stage previousStage = Stage.FirmwareFileUpdate;
        DmccEventTaskStatus previousStatus = DmccEventTaskStatus.CompletedSuccessfully;
        private Logger _logger;

        #endregion

        #region Escape utility functions

        /// <summary>
        /// Non-ASCII characters are replaced during ASCII encoding before escaping, so the result
        /// is always plain ASCII.
        /// </summary>
        private string EscapeDmccPayload(string input)
        {
            return ASCIIEncoding.ASCII.GetString(EscapeDmccPayloadBytes(ASCIIEncoding.ASCII.GetBytes(input)));
        }

        private byte[] EscapeDmccPayloadBytes(byte[] aBytes)
        {
            // Check for special characters (like \r and \n and | and \ and ")
            int numSpecial = 0;
            for (int i = 0; i < aBytes.Length; ++i)
            {
                byte b = aBytes[i];
                // The six bytes are tab, LF, CR, '|', '"' and '\'; each grows by exactly one byte
                // when escaped.
                if (b == 0x09 || b == 0x0a || b == 0x0d || b == 0x7c || b == 0x22 || b == 0x5c)
                {
                    ++numSpecial;
                }
            }
            // With nothing to escape the input array itself is returned, not a copy.
            if (numSpecial == 0) return aBytes;

            // Example: the 4 bytes a"b\ contain 2 special bytes, so the output is 6 bytes: a\"b\\.
            byte[] outMsg = new byte[aBytes.Length + numSpecial];
            for (int i = 0, j = 0; i < aBytes.Length; ++i)
            {
                switch (aBytes[i])
                {
                    case (byte)'\r':
                        outMsg[j++] = (byte)'\\';
                        outMsg[j++] = (byte)'r';
                        break;
                    case (byte)'\n':
                        outMsg[j++] = (byte)'\\';
                        outMsg[j++] = (byte)'n';
                        break;
                    case (byte)'\t':
                        outMsg[j++] = (byte)'\\';
                        outMsg[j++] = (byte)'t';
                        break;
                    case (byte)'\"':
                        outMsg[j++] = (byte)'\\';
                        outMsg[j++] = (byte)'\"';
                        break;
                    case (byte)'|':
                        outMsg[j++] = (byte)'\\';
                        outMsg[j++] = (byte)'|';
                        break;
                    case (byte)'\\':
                        outMsg[j++] = (byte)'\\';
                        outMsg[j++] = (byte)'\\';
                        break;
                    default:
                        outMsg[j++] = aBytes[i];
                        break;
                }
            }
            return outMsg;
        }
        #endregion

    }
}
