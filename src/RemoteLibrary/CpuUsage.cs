using System;
using System.Diagnostics;

namespace RemoteLibrary
{
    /// <summary>
    /// Process CPU usage (%) averaged over the window since the last call, normalized by
    /// core count. First call returns -1.
    /// </summary>
    public class CpuUsage
    {
        /// <summary>
        /// Stays -1 until a second successful call gives a measurement window.
        /// </summary>
        private short _cpu = -1;
        private DateTime _lastWall;
        private TimeSpan _lastCpu;

        public short GetUsage()
        {
            try
            {
                using var p = Process.GetCurrentProcess();
                var now = DateTime.UtcNow;
                var cpu = p.TotalProcessorTime;

                if (_lastWall != default)
                {
                    // Wall time is multiplied by the core count, so one fully busy core on 4 cores
                    // over 1000 ms gives 1000/4000 = 25%.
                    var wallMs = (now - _lastWall).TotalMilliseconds * Math.Max(1, Environment.ProcessorCount);
                    var cpuMs = (cpu - _lastCpu).TotalMilliseconds;
                    if (wallMs > 0)
                        _cpu = (short)Math.Max(0, Math.Min(100, cpuMs / wallMs * 100.0));
                }

                _lastWall = now;
                _lastCpu = cpu;
            }
            catch
            {
                // Metric only — never throw into the server hot path that calls this.
            }

            return _cpu;
        }
    }
}
