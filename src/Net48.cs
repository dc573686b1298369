namespace Jalvevo;

// net48 has no Environment.TickCount64, so the lines that read it get it from here.
static class Net48
{
    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }
}
