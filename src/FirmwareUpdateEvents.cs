using System;

namespace Cognex.DataMan.SetupTool.DmccFirmwareUpdate
{

    /// <summary>
    /// Carries the two percentages from a firmware update status event. A value of -1 in either
    /// means the device did not report that figure in the parsed event.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        private int m_OverallProgress = 0;
        private int m_StageProgress = 0;

        /// <summary>
        /// ProgressChangedEventArgs constructor
        /// </summary>
        /// <param name="a_OverallProgress"> overall progress percentage </param>
        /// <param name="a_StageProgress"> percentage of current stage</param>
        public ProgressChangedEventArgs(int a_OverallProgress, int a_StageProgress)
        {
            m_StageProgress = a_StageProgress;
            m_OverallProgress = a_OverallProgress;
        }
        /// <summary>
        /// Overall progress percentage
        /// </summary>
        public int OverallProgress
        {
            get { return m_OverallProgress; }
            set { m_OverallProgress = value; }
        }

        /// <summary>
        /// Percentage of current stage
        /// </summary>
        public int StageProgress
        {
            get { return m_StageProgress; }
            set { m_StageProgress = value; }
        }
    };

    /// <summary>
    /// Raised only when the stage, task status or file type differs from the last one reported, so
    /// a stream of identical status events yields one message.
    /// </summary>
    public class MessageArrivedEventArgs : EventArgs
    {
        /// <summary>
        /// These defaults are overwritten by the constructor and only matter if the fields are read
        /// before construction finishes.
        /// </summary>
        private DmccFirmwareUpdate.DmccEventTaskStatus m_TaskStatus = DmccFirmwareUpdate.DmccEventTaskStatus.CompletedSuccessfully;
        private DmccFirmwareUpdate.Stage m_StageMessageCode = DmccFirmwareUpdate.Stage.FirmwareFileUpload;
        private DmccFirmwareUpdate.FirmwareFileType m_FirmwareFileType = DmccFirmwareUpdate.FirmwareFileType.None;

        /// <summary>
        /// Constructor for the MessageArrivedEventArgs
        /// </summary>
        /// <param name="a_TaskStatus">task status</param>
        /// <param name="a_StageMessageCode">stage message code</param>
        /// <param name="a_FirmwareFileType">firmware file type</param>
        public MessageArrivedEventArgs(DmccFirmwareUpdate.DmccEventTaskStatus a_TaskStatus, DmccFirmwareUpdate.Stage a_StageMessageCode, DmccFirmwareUpdate.FirmwareFileType a_FirmwareFileType)
        {
            m_FirmwareFileType = a_FirmwareFileType;
            m_StageMessageCode = a_StageMessageCode;
            m_TaskStatus = a_TaskStatus;
        }
        /// <summary>
        /// Task Status
        /// </summary>
        public DmccFirmwareUpdate.DmccEventTaskStatus TaskStatus
        {
            get { return m_TaskStatus; }
            set { m_TaskStatus = value; }
        }

        /// <summary>
        /// Stage Message Code
        /// </summary>
        public DmccFirmwareUpdate.Stage StageMessageCode
        {
            get { return m_StageMessageCode; }
            set { m_StageMessageCode = value; }
        }

        /// <summary>
        /// Firmware File Type
        /// </summary>
        public DmccFirmwareUpdate.FirmwareFileType FirmwareFileType
        {
            get { return m_FirmwareFileType; }
            set { m_FirmwareFileType = value; }
        }

    };


    /// <summary>
    /// Exception may be null: failures reported by the device itself, including cancellation, carry
    /// no exception object.
    /// </summary>
    public class UpdateFailedEventArgs : EventArgs
    {
        private Exception m_Exception = null;
        /// <summary>
        /// UpdateFailedEventArgs constructor
        /// </summary>
        /// <param name="a_Exception">Exception</param>
        public UpdateFailedEventArgs(Exception a_Exception)
        {
            m_Exception = a_Exception;
        }

        /// <summary>
        /// Instance of an exception object that caused the failure
        /// </summary>
        public Exception Exception
        {
            get { return m_Exception; }
            set { m_Exception = value; }
        }
    };

    /// <summary>
    /// SecondsToReboot defaults to -1, which is also the value passed on when the device's status
    /// event could not be parsed.
    /// </summary>
    public class UpdateCompletedEventArgs : EventArgs
    {
        private int m_SecondsToReboot = -1;

        /// <summary>
        /// This event arguments constructor.
        /// </summary>
        /// <param name="a_SecondsToReboot">How many seconds remain
        /// to the reboot to finish firmware upload.</param>
        public UpdateCompletedEventArgs(int a_SecondsToReboot)
        {
            m_SecondsToReboot = a_SecondsToReboot;
        }

        /// <summary>
        /// How many seconds remain to the reboot to finish firmware upload.
        /// </summary>
        public int SecondsToReboot
        {
            get { return m_SecondsToReboot; }
            set { m_SecondsToReboot = value; }
        }
    };

    /// <summary>
    /// Handlers may be invoked through EventMarshaller rather than directly on the thread that
    /// produced the event.
    /// </summary>
    public delegate void ProgressChangedEventHandler(object sender, ProgressChangedEventArgs e);
    public delegate void UpdateCompletedEventHandler(object sender, UpdateCompletedEventArgs e);
    public delegate void UpdateFailedEventHandler(object sender, UpdateFailedEventArgs e);
    public delegate void MessageArrivedEventHandler(object sender, MessageArrivedEventArgs e);
}
