using System;
using System.IO;

namespace Cognex.DataMan.SetupTool.Utils
{
    ///<summary>
    ///Writes one line per entry to a TextWriter; safe to call from several threads at once.
    ///</summary>
    public class Logger
    {
        //==================================================================
        #region public methods
        // =================================================================

        ///<summary>
        ///Construct a logger that writes to aWriter.
        ///</summary>
        public Logger(TextWriter aWriter)
        {
            m_Writer = aWriter;
        }

        ///<summary>
        ///Writes the time, the type, the source's type name and the text as one line.
        ///</summary>
        public void Write(LogType aType, object aSource, string aText)
        {
            string sourceName = aSource == null ? "-" : aSource.GetType().Name;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + aType + " " + sourceName + ": " + aText;
            // The updater's worker, the SDK's reading thread and the caller all log; the lock keeps
            // their lines whole.
            lock (m_Lock)
            {
                m_Writer.WriteLine(line);
                m_Writer.Flush();
            }
        }
        #endregion

        //==================================================================
        #region private members
        // =================================================================

        private readonly object m_Lock = new object();
        private TextWriter m_Writer;

        #endregion
    }
}
