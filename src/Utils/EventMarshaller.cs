using System;
using System.ComponentModel;
using System.Reflection;

namespace Cognex.DataMan.SetupTool.Utils
{
    ///<summary>
    ///Raises an event on the right thread: a handler that belongs to a window is posted to the
    ///window's thread, any other is called on the current one.
    ///</summary>
    public static class EventMarshaller
    {
        ///<summary>
        ///Calls each handler of the delegate's invocation list with args. An exception thrown by a
        ///handler is logged and stops neither the other handlers nor the raising thread.
        ///</summary>
        public static void MarshalEvent(Delegate aHandler, object[] aArgs, Logger aLogger)
        {
            foreach (Delegate handler in aHandler.GetInvocationList())
            {
                ISynchronizeInvoke target = handler.Target as ISynchronizeInvoke;
                try
                {
                    // Posting rather than Invoke keeps the raising thread from waiting on the window.
                    if (target != null && target.InvokeRequired)
                        target.BeginInvoke(handler, aArgs);
                    else
                        handler.DynamicInvoke(aArgs);
                }
                catch (Exception exception)
                {
                    // DynamicInvoke wraps what the handler threw.
                    Exception thrown = exception is TargetInvocationException && exception.InnerException != null
                        ? exception.InnerException
                        : exception;
                    LoggerUtils.Write(aLogger, LogType.ERR, handler.Target, thrown);
                }
            }
        }
    }
}
