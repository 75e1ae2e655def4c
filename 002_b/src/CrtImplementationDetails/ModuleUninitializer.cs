/*
 * Keeps one process-wide stack of cleanup handlers and runs them when the current AppDomain
 * unloads or the process exits. Stack enumerates from the top, so handlers run newest first, in
 * the reverse of their registration order. Registering and running both take the same lock.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;

namespace CrtImplementationDetails
{
    class ModuleUninitializer : Stack
    {
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
        private static object @lock = new object();

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // Register Singleton domain unload handler
            var handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            lock (@lock)
            {
                // The handler's code is prepared at registration time instead of during unload.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
        }

        // Performs "cleanup in reverse", assuming handlers are pushed on a stack.
        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            lock (@lock)
            {
                // Handlers are not popped, so each event that fires runs the whole stack. A
                // handler that throws keeps the handlers below it from running.
                foreach (EventHandler handler in this)
                    handler(source, arguments);
            }
        }
    }
}
