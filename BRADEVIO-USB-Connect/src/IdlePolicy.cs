/*
 * Decides when a session should drop for idleness or an apparent sleep, using input tick counts
 * read through GetLastInputInfo.
 */
using System.Runtime.InteropServices;

namespace AlnoLix
{
    public sealed class IdlePolicy
    {
        public const uint TimeoutMilliseconds = 3600000;
        private uint previousTick;
        private bool sampled;
        public bool Disconnected { get; private set; }
        /// <summary>
        /// Disconnects when no input time is available, when an hour (3,600,000 ms) passes without
        /// input, or when 90 seconds or more separate two Check calls. Once set, the flag stays set
        /// until Resume. Unsigned subtraction survives tick wraparound: now 5 minus lastInput
        /// 4294967290 gives 11.
        /// </summary>
        public bool Check(uint now, uint lastInput, bool inputAvailable)
        {
            bool wake = sampled && now - previousTick >= 90000;
            bool idle = inputAvailable && now - lastInput >= TimeoutMilliseconds;
            previousTick = now;
            sampled = true;
            if (!inputAvailable || wake || idle) Disconnected = true;
            return Disconnected;
        }

        /// <summary>
        /// Resetting previousTick keeps the next Check from counting the paused time as a wake gap.
        /// </summary>
        public void Resume(uint now)
        {
            Disconnected = false;
            previousTick = now;
            sampled = true;
        }
    }

    public static class WindowsInput
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LastInput { public uint Size; public uint Time; }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInput input);

        public static bool Read(out uint time)
        {
            // The size field is filled before the call, as GetLastInputInfo requires; Time stays 0
            // if the call fails.
            LastInput input = new LastInput { Size = (uint)Marshal.SizeOf(typeof(LastInput)) };
            bool ok = GetLastInputInfo(ref input);
            time = input.Time;
            return ok;
        }
    }
}
