/*
 * Checks EventMarshaller.MarshalEvent with one delegate of three handlers: a method of a fake
 * window, a lambda that throws, and a lambda that sets a flag. Only the window's handler should go
 * through BeginInvoke. The throwing one should be logged under its own exception type and message,
 * and the last should still run.
 */
using System;
using ISynchronizeInvoke = System.ComponentModel.ISynchronizeInvoke;
using System.IO;
using Xunit;

using Cognex.DataMan.SetupTool.DmccFirmwareUpdate;
using Cognex.DataMan.SetupTool.Utils;

namespace DmccFirmwareUpdateTests
{
    public class EventMarshallerTests
    {
        [Fact]
        public void HandlersRunThroughTheirWindowAndAFailingOneIsLogged()
        {
            Window window = new Window();
            bool nextRan = false;
            ProgressChangedEventHandler handler = window.OnProgress;
            handler += (sender, e) => { throw new ArgumentException("handler broke"); };
            handler += (sender, e) => nextRan = true;
            StringWriter log = new StringWriter();

            EventMarshaller.MarshalEvent(handler, new object[] { this, new ProgressChangedEventArgs(1, 2) }, new Logger(log));

            Assert.Equal(1, window.Posted);
            Assert.True(window.Handled);
            // ArgumentException rather than TargetInvocationException shows that the wrapper added
            // by DynamicInvoke was removed before logging.
            Assert.Contains("ArgumentException: handler broke", log.ToString());
            Assert.True(nextRan);
        }

        // A window whose thread is always another one: a posted call runs at once.
        private sealed class Window : ISynchronizeInvoke
        {
            public int Posted;
            public bool Handled;

            /// <summary>
            /// Always true, so MarshalEvent takes the posting branch for this window's handler.
            /// </summary>
            public bool InvokeRequired { get { return true; } }

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                Posted++;
                method.DynamicInvoke(args);
                // MarshalEvent does not use the returned IAsyncResult.
                return null;
            }

            public object EndInvoke(IAsyncResult result) { throw new NotSupportedException(); }

            public object Invoke(Delegate method, object[] args) { throw new NotSupportedException(); }

            public void OnProgress(object sender, ProgressChangedEventArgs e)
            {
                Handled = true;
            }
        }
    }
}
