using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using Xunit;

using Cognex.DataMan.SDK;
using Cognex.DataMan.SetupTool.DmccFirmwareUpdate;
using Cognex.DataMan.SetupTool.Utils;
using StandIn;

// Every update goes to port 1983.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DmccFirmwareUpdateTests
{
    public class UpdateTests
    {
        [Fact]
        public void UpdateSendsTheFileAndReportsEachStage()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // The file name holds a double quote, a pipe and a backslash, so the command below
            // checks how each is escaped.
            string path = Path.Combine(folder, "fw\"a|b\\c.bin");
            byte[] firmware = new byte[4096];
            new Random(1).NextBytes(firmware);
            File.WriteAllBytes(path, firmware);
            try
            {
                UpdateRun run = RunAgainst("CompletedSuccessfully", path, firmware, false);

                Assert.Equal(firmware, run.Reader.LastData);
                string user = "SDK_upload_" + WindowsIdentity.GetCurrent().Name + "@" + Dns.GetHostEntry(Dns.GetHostName()).HostName;
                // The expected command is the size, then, each in double quotes, the file's
                // creation date, an upload user built from the Windows account and the host name,
                // and the file name with a backslash put before each quote, pipe and backslash.
                Assert.Equal("FIRMWARE.LOAD 4096 \"" + File.GetCreationTime(path).ToLongDateString() + "\" \"" + user + "\" \"fw\\\"a\\|b\\\\c.bin\"", run.Reader.LastCommand);
                Assert.Equal(new[] { DmccFirmwareUpdate.Stage.FirmwareFileUpload, DmccFirmwareUpdate.Stage.FirmwareFileExtract, DmccFirmwareUpdate.Stage.FirmwareFileFlash },
                    run.Messages.Select(m => m.StageMessageCode).ToArray());
                Assert.Equal(100, run.Progress.Last().OverallProgress);
                Assert.Equal(StandInReader.SecondsToReboot, run.Completed.Single().SecondsToReboot);
                Assert.Empty(run.Failed);
                Assert.Equal(DmccFirmwareUpdate.DmccEventTaskStatus.CompletedSuccessfully, run.Updater.State);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FailuresRaiseUpdateFailed()
        {
            // Nothing listens: the connect fails inside StartFirmwareUpdate.
            UpdateRun run = new UpdateRun("firmware.bin", new byte[10], false);
            run.Updater.StartFirmwareUpdate();
            Assert.IsType<SocketException>(run.Failed.Single().Exception);
            Assert.Equal(DmccFirmwareUpdate.DmccEventTaskStatus.CompletedWithError, run.Updater.State);

            run = RunAgainst("CompletedWithError", "firmware.bin", new byte[1000], false);
            // A failure status sent by the reader carries no exception, unlike a failure thrown
            // inside the updater.
            Assert.Null(run.Failed.Single().Exception);
            Assert.Equal(DmccFirmwareUpdate.DmccEventTaskStatus.CompletedWithError, run.Updater.State);

            run = RunAgainst("NotEnoughSpace", "firmware.bin", new byte[1000], false);
            Assert.IsType<OutOfMemoryException>(run.Failed.Single().Exception);

            // An empty path fails on the worker thread, before the upload.
            run = RunAgainst("CompletedSuccessfully", "", new byte[1000], false);
            Assert.IsAssignableFrom<ArgumentException>(run.Failed.Single().Exception);
            Assert.Equal(DmccFirmwareUpdate.DmccEventTaskStatus.CompletedWithError, run.Updater.State);

            run = RunAgainst("Disconnect", "firmware.bin", new byte[1000], false);
            Assert.IsType<SystemDisconnectedException>(run.Failed.First().Exception);
            Assert.Equal(DmccFirmwareUpdate.DmccEventTaskStatus.CompletedWithError, run.Updater.State);
        }

        [Fact]
        public void CancelEndsTheUpdateWithoutAFailure()
        {
            // Cancel from a handler runs on the SDK's reading thread.
            UpdateRun run = RunAgainst("CompletedSuccessfully", "firmware.bin", new byte[4096], true);
            // Half a second with no UpdateFailed shows that the cancel raised none.
            Assert.False(run.WaitFor(() => run.Failed.Count > 0, 500));
            // Exactly one progress event gets through: the one whose handlers issued the cancel.
            Assert.Single(run.Progress);
            Assert.Equal(DmccFirmwareUpdate.DmccEventTaskStatus.Cancelled, run.Updater.State);

            run = RunAgainst("Cancelled", "firmware.bin", new byte[1000], false);
            // A Cancelled status from the reader gives exactly one failure with no exception, and
            // the wait checks that no second one arrives.
            Assert.False(run.WaitFor(() => run.Failed.Count > 1, 500));
            Assert.Null(run.Failed.Single().Exception);
            Assert.Equal(DmccFirmwareUpdate.DmccEventTaskStatus.Cancelled, run.Updater.State);
        }

        // Runs one update against a stand-in reader that ends it with aOutcome.
        private static UpdateRun RunAgainst(string aOutcome, string aPath, byte[] aFirmware, bool aCancelOnProgress)
        {
            UpdateRun run = new UpdateRun(aPath, aFirmware, aCancelOnProgress);
            run.Reader = new StandInReader(IPAddress.Loopback, aOutcome, 0);
            run.Reader.Start();
            try
            {
                run.Updater.StartFirmwareUpdate();
                Assert.True(run.WaitFor(() => run.Completed.Count + run.Failed.Count > 0 ||
                    run.Updater.State == DmccFirmwareUpdate.DmccEventTaskStatus.Cancelled, 5000));
            }
            finally
            {
                // Runs even when the wait above fails, so the port is released for the next test;
                // Stop gives the served connection up to five seconds.
                run.Reader.Stop();
            }
            return run;
        }

        // Collects an updater's events, which arrive on other threads.
        private sealed class UpdateRun
        {
            public UpdateRun(string aPath, byte[] aFirmware, bool aCancelOnProgress)
            {
                Updater = new DmccFirmwareUpdate(aPath, aFirmware, IPAddress.Loopback, new Logger(TextWriter.Null));
                // Subscribed first, so that the cancel is done when the progress is collected.
                if (aCancelOnProgress)
                    Updater.ProgressChanged += (sender, e) => Updater.Cancel();
                Updater.MessageArrived += (sender, e) => Add(Messages, e);
                Updater.ProgressChanged += (sender, e) => Add(Progress, e);
                Updater.UpdateCompleted += (sender, e) => Add(Completed, e);
                Updater.UpdateFailed += (sender, e) => Add(Failed, e);
            }

            public readonly DmccFirmwareUpdate Updater;
            public StandInReader Reader;
            public readonly List<MessageArrivedEventArgs> Messages = new List<MessageArrivedEventArgs>();
            public readonly List<ProgressChangedEventArgs> Progress = new List<ProgressChangedEventArgs>();
            public readonly List<UpdateCompletedEventArgs> Completed = new List<UpdateCompletedEventArgs>();
            public readonly List<UpdateFailedEventArgs> Failed = new List<UpdateFailedEventArgs>();

            /// <summary>
            /// Sleeps on the lock between checks, and each Add pulses it. The time left is
            /// recomputed from a fixed deadline, so repeated wakeups do not stretch the total; once
            /// it runs out, the method returns false.
            /// </summary>
            public bool WaitFor(Func<bool> aCondition, int aTimeoutMs)
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(aTimeoutMs);
                lock (m_Lock)
                {
                    while (!aCondition())
                    {
                        int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0)
                            return false;
                        Monitor.Wait(m_Lock, left);
                    }
                    return true;
                }
            }

            /// <summary>
            /// Runs on whichever thread raised the event; the lock keeps the list consistent with
            /// the reads inside WaitFor's condition.
            /// </summary>
            private void Add<T>(List<T> aList, T aItem)
            {
                lock (m_Lock)
                {
                    aList.Add(aItem);
                    Monitor.PulseAll(m_Lock);
                }
            }

            private readonly object m_Lock = new object();
        }
    }
}
