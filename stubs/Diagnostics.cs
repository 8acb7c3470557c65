// Stand-in for the NuGet package Device.Net (not served here): the logger and tracer handed to
// it, which the stand-in needs no more of, and the handler of faults no caller can see.
using System;

namespace Device.Net
{
    public class DebugLogger
    {
    }

    public class DebugTracer
    {
    }
}

namespace Device.Net.Exceptions
{
    public static class AbortedExitHandler
    {
        public static event EventHandler ErrorOccurred;

        internal static void RaiseErrorOccurred(object sender)
        {
            ErrorOccurred?.Invoke(sender, EventArgs.Empty);
        }
    }
}
