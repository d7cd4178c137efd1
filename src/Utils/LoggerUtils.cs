using System;

namespace Cognex.DataMan.SetupTool.Utils
{
    ///<summary>
    ///Writes through an optional logger: a null logger writes nothing.
    ///</summary>
    public static class LoggerUtils
    {
        ///<summary>
        ///Writes a text entry.
        ///</summary>
        public static void Write(Logger aLogger, LogType aType, object aSource, string aText)
        {
            if (aLogger != null)
                aLogger.Write(aType, aSource, aText);
        }

        ///<summary>
        ///Writes an exception's type and message.
        ///</summary>
        public static void Write(Logger aLogger, LogType aType, object aSource, Exception aException)
        {
            Write(aLogger, aType, aSource, aException.GetType().Name + ": " + aException.Message);
        }
    }
}
