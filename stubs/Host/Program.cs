/*
 * Stand-in of the host platform's process, written for this repo (not the real platform): starts
 * the plug-in, stays up until Ctrl+C or SIGTERM, then stops the PIM synchronization.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Jalnotec.Stubs.Host
{
    /// <summary>The host program.</summary>
    internal static class Program
    {
        private static void Main()
        {
            using var services = HostBootstrapper.BuildServiceProvider();
            HostBootstrapper.RunStartupTasks(services);
            var manager = services.GetRequiredService<IPimSynchronizationManager>();
            // The host reads the manager's own running flag, which it sets only once the processor has started.
            var running = (bool)manager.GetType().GetField("isRunning", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(manager)!;
            Console.WriteLine(running ? "PIM synchronization started." : "PIM synchronization not started (disabled or not configured).");
            using var stop = new ManualResetEventSlim();
            Action<PosixSignalContext> onSignal = context =>
            {
                context.Cancel = true;
                stop.Set();
            };
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);
            Console.WriteLine("Host started; Ctrl+C or SIGTERM stops it.");
            stop.Wait();
            manager.StopAsync().GetAwaiter().GetResult();
            Console.WriteLine("Host stopped.");
        }
    }
}
