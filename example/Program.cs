/*
 * Runs one firmware update from the command line: it reads the file named by the first argument
 * and hands it, with the reader address, to DmccFirmwareUpdate. It prints every event and blocks
 * the main thread on a ManualResetEvent. UpdateCompleted or UpdateFailed sets that event, and so
 * does a line typed on the console, which cancels the update. The exit code is 0 only after
 * UpdateCompleted, 1 after a failure or a cancel, and 2 for a wrong argument count.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

using Cognex.DataMan.SetupTool.DmccFirmwareUpdate;
using Cognex.DataMan.SetupTool.Utils;

namespace UpdateExample
{
    ///<summary>
    ///Sends a firmware file to a reader and prints the update's events; Enter cancels.
    ///</summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: UpdateExample.exe <firmware file> <reader address>");
                return 2;
            }
            byte[] firmware = File.ReadAllBytes(args[0]);
            DmccFirmwareUpdate updater = new DmccFirmwareUpdate(args[0], firmware, IPAddress.Parse(args[1]), new Logger(Console.Out));
            ManualResetEvent finished = new ManualResetEvent(false);
            bool completed = false;

            updater.MessageArrived += (sender, e) =>
                Console.WriteLine("Message: " + e.TaskStatus + ", stage " + e.StageMessageCode + ", file type " + e.FirmwareFileType);
            updater.ProgressChanged += (sender, e) =>
                Console.WriteLine("Progress: overall " + e.OverallProgress + "%, stage " + e.StageProgress + "%");
            updater.UpdateCompleted += (sender, e) =>
            {
                Console.WriteLine("Completed: the reader reboots in " + e.SecondsToReboot + " s");
                completed = true;
                finished.Set();
            };
            updater.UpdateFailed += (sender, e) =>
            {
                Console.WriteLine("Failed: " + (e.Exception != null ? e.Exception.Message : "the reader reported the failure"));
                finished.Set();
            };

            // A cancelled update raises no event, so the input thread ends the wait itself.
            Thread input = new Thread(() =>
            {
                // End of input, as when stdin is redirected from an empty file, gives null: the
                // thread then ends without cancelling and leaves the wait to the update's own
                // events.
                if (Console.ReadLine() == null)
                    return;
                updater.Cancel();
                Console.WriteLine("Cancel: State " + updater.State);
                finished.Set();
            });
            // A background thread still blocked in ReadLine does not keep the process alive once
            // Main returns.
            input.IsBackground = true;

            updater.StartFirmwareUpdate();
            input.Start();
            finished.WaitOne();
            return completed ? 0 : 1;
        }
    }
}
