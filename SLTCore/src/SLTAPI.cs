using System;

namespace SLTCore
{
    // The consumer boundary. Dependents read this instead of finding Il2Cpp
    // internals themselves.
    public static class SLTAPI
    {
        public const string Version = "0.2.0";
        public const string FullName = "Sentry Logic Track Core";

        /// <summary>
        /// Stays null until Announce runs; check Ready first.
        /// </summary>
        public static SLTService? Service { get; internal set; }
        public static bool Ready => Service != null;

        // Fires when the service is announced.
        public static event Action<SLTService>? Available;

        internal static void Announce(SLTService service)
        {
            // Service is set before handlers run, so Ready is already true inside them.
            Service = service;
            if (Available != null)
                foreach (Action<SLTService> h in Available.GetInvocationList())
                {
                    // Each handler runs in its own try, so one consumer that throws is logged and
                    // skipped without stopping later handlers.
                    try { h(service); }
                    catch (Exception ex) { MelonLoader.MelonLogger.Warning("SLTCore consumer startup failed: " + ex.Message); }
                }
        }
    }
}
