/*
 * Runs a long-lived background loop that keeps an EQ APO DLL prepared, registered and attached to
 * every audio output device, and reports through IsReady whether the default device is attached
 * with no audio restart pending. Each pass repeats any one-time step that has not yet succeeded,
 * attaches each device, then restarts the audio services if the setup object asks for it. Between
 * passes the worker waits for a device change or Stop, or retries after five seconds if something
 * failed. Identical repeated failures are logged once per key, and Dispose blocks until the loop
 * ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace RenroTo
{
    internal sealed class LauncherApoController : IDisposable
    {
        private readonly string directory;
        private readonly Action<string> log;
        /// <summary>
        /// Manual reset, so once Stop sets it, every later WaitOne(0) check sees it.
        /// </summary>
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        /// <summary>
        /// Set by the device watcher callback and after an audio restart; auto reset, so each wait
        /// consumes one signal.
        /// </summary>
        private readonly AutoResetEvent changed = new AutoResetEvent(false);
        private readonly Task worker;
        /// <summary>
        /// Written by the worker thread and read through IsReady from other threads.
        /// </summary>
        private volatile bool ready;
        internal bool IsReady { get { return ready; } }
        internal LauncherApoController(string directory, Action<string> log)
        {
            this.directory = directory;
            this.log = log;
            // LongRunning gives the loop its own thread, since it spends most of its time blocked
            // on wait handles.
            worker = Task.Factory.StartNew(
                Run,
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }
        private void Run()
        {
            IDisposable watcher = null;
            Dictionary<string, string> failures = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            string dllPath = null;
            bool registered = false;
            // Logs only when the message differs from the last one stored under the same key;
            // success paths remove the key so a recurrence is logged again. Keys are device ids or
            // "setup", "restart" and "watcher", compared case-insensitively.
            void LogFailure(string key, string message)
            {
                string previous;
                if (failures.TryGetValue(key, out previous) && previous == message)
                    return;
                failures[key] = message;
                log(message);
            }
            try
            {
                using (LauncherApoSetup setup = new LauncherApoSetup(log))
                    while (!stop.WaitOne(0))
                    {
                        bool retry = false;
                        // Cleared at the start of every pass and set again only at its end.
                        ready = false;
                        try
                        {
                            // The watcher, DLL path and registration are kept across passes, and
                            // each is retried on a later pass only while it has not yet succeeded.
                            watcher = watcher ?? AudioOutputDeviceManager.WatchChanges(
                                () => changed.Set());
                            dllPath = dllPath ?? setup.PrepareDll(directory, null);
                            if (!registered)
                            {
                                setup.RegisterDll(dllPath);
                                registered = true;
                            }

                            string defaultDevice;
                            IReadOnlyList<AudioOutputDevice> devices =
                                AudioOutputDeviceManager.GetDevices(out defaultDevice);
                            bool defaultReady = false;
                            foreach (AudioOutputDevice device in devices)
                            {
                                if (stop.WaitOne(0))
                                    break;
                                try
                                {
                                    if (setup.AttachDevice(device.Id))
                                        log("EQ APO attached. (stage=MFX, name=" +
                                            device.Name + ", device=" + device.Id + ")");
                                    failures.Remove(device.Id);
                                    if (string.Equals(
                                        device.Id,
                                        defaultDevice,
                                        StringComparison.OrdinalIgnoreCase))
                                        defaultReady = true;
                                }
                                catch (Exception error)
                                {
                                    LogFailure(device.Id, "EQ APO device skipped. (name=" +
                                        device.Name + ", device=" + device.Id +
                                        ", error=0x" + error.HResult.ToString("X8") +
                                        ") " + error.Message);
                                    Win32Exception win32 =
                                        error as Win32Exception;
                                    // Native codes 50 and 183 and access denials only skip the
                                    // device; any other error schedules the five-second retry.
                                    bool recoverable = win32 != null && (
                                        win32.NativeErrorCode == 50 ||
                                        win32.NativeErrorCode == 183) ||
                                        error is UnauthorizedAccessException;
                                    if (!recoverable)
                                        retry = true;
                                }
                            }
                            // Requires the default device to be attached in this pass; a pending
                            // restart keeps this false until the pass after the restart.
                            ready = defaultReady && !setup.RestartPending && !stop.WaitOne(0);
                            failures.Remove("setup");
                        }
                        catch (Exception error)
                        {
                            retry = true;
                            LogFailure("setup", "EQ APO setup failed. (error=0x" +
                                error.HResult.ToString("X8") + ") " + error.Message);
                        }
                        // The restart is attempted once the DLL has been prepared, even if part of
                        // this pass failed.
                        if (dllPath != null && !stop.WaitOne(0))
                            try
                            {
                                if (setup.RestartPending)
                                {
                                    LauncherApoSetup.RestartAudio(null);
                                    setup.RestartPending = false;
                                    log("EQ audio services restarted.");
                                    failures.Remove("restart");
                                    // Dropping the watcher makes the next pass create a fresh one
                                    // through the ?? above; its disposal failures are logged under
                                    // their own key.
                                    IDisposable oldWatcher = watcher;
                                    watcher = null;
                                    try
                                    {
                                        if (oldWatcher != null)
                                            oldWatcher.Dispose();
                                        failures.Remove("watcher");
                                    }
                                    catch (Exception error)
                                    {
                                        retry = true;
                                        LogFailure(
                                            "watcher",
                                            "EQ device notification cleanup failed. (error=0x" +
                                            error.HResult.ToString("X8") + ") " + error.Message);
                                    }
                                    // Makes the loop run another pass after the 250 ms pause,
                                    // calling AttachDevice again and recomputing readiness.
                                    changed.Set();
                                }
                            }
                            catch (Exception error)
                            {
                                retry = true;
                                LogFailure("restart", "EQ audio restart failed. (error=0x" +
                                    error.HResult.ToString("X8") + ") " + error.Message);
                            }
                        // After a failure the loop sleeps five seconds; otherwise it waits for
                        // stop (WaitAny returns 0) or a change, then pauses 250 ms, and stop
                        // during either wait ends the loop.
                        if (retry)
                        {
                            if (stop.WaitOne(5000))
                                break;
                        }
                        else if (WaitHandle.WaitAny(
                            new WaitHandle[] { stop, changed }) == 0 || stop.WaitOne(250))
                            break;
                        // Discards changes signalled during the pause, so a burst of notifications
                        // leads to one pass that rereads all devices.
                        changed.Reset();
                    }
            }
            catch (Exception error)
            {
                // Errors outside the per-pass handlers, such as from creating or disposing the
                // setup object, end the worker after logging.
                log("EQ APO worker stopped. " + error.Message);
            }
            finally
            {
                // However the loop ended, readiness is cleared and the watcher is disposed.
                ready = false;
                try
                {
                    if (watcher != null)
                        watcher.Dispose();
                }
                catch (Exception error)
                {
                    log("EQ device notification cleanup failed. " + error.Message);
                }
            }
        }
        /// <summary>
        /// Only signals the worker; it does not wait for it to finish.
        /// </summary>
        internal void Stop()
        {
            ready = false;
            stop.Set();
        }
        public void Dispose()
        {
            Stop();
            // Blocks until Run returns, so the wait handles are disposed only after the worker has
            // stopped using them.
            worker.GetAwaiter().GetResult();
            stop.Dispose();
            changed.Dispose();
        }
    }
}
