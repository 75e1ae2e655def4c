/*
 * Runs a WPF Application on whichever thread calls run and signals initializedEvent once either
 * application or exception is set, so a waiting thread can read the result. The application keeps
 * running until shutdown is called. initializedEvent must exist before run starts.
 */
using System;
using System.Threading;
using System.Windows;

static class ApplicationHostManaged
{
    public static Application application;

    public static Exception exception;

    public static ManualResetEventSlim initializedEvent;

    public static Thread thread;

    public static unsafe void run()
    {
        try
        {
            Module1.SetThreadDpiAwarenessContext((DPI_AWARENESS_CONTEXT__*)(-4L) /* PER_MONITOR_AWARE_V2 */);
            application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Set before Run blocks, because Run does not return until shutdown. The catch also
            // sets it, so a failure still wakes the waiter.
            initializedEvent.Set();
            application.Run();
        }
        catch (Exception error)
        {
            exception = error;
            initializedEvent.Set();
        }
        application = null;
    }


    public static void shutdown()
    {
        application.Shutdown();
    }
}
