/*
 * Watches the CM4's health from Linux sources: CPU temperature from the thermal zone file, memory
 * from /proc/meminfo and usage of the root filesystem. CM4DeviceTaskRun starts a lowest-priority
 * background thread that reads every 5 s and sets or clears errors 100, 101 and 102 for the given
 * module in the shared ErrorHandler. BeginDiagnose separately polls once a second on a task, keeps
 * the latest report in diagnosticsInfo and passes it to the callback until StopDiagnose cancels
 * it. Starting a new diagnose first stops the previous one.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UniLib.Common;
using UniLib.DataDef;
using UniLib.Logger;

namespace UniLib.Modules
{
    /// <summary>
    /// CM4 核心板的健康：CPU 温度、内存和根分区磁盘。超限时通过 ErrorHandler 报 100/101/102，
    /// 恢复后清除；本机读不到的值（NaN）不报错。
    /// </summary>
    public class CM4Device
    {
        private const string ThermalFile = "/sys/class/thermal/thermal_zone0/temp";
        private const double MaxCpuTemperature = 85;  // °C
        private const double MaxMemoryUsage = 90;     // %
        private const double MaxDiskUsage = 90;       // %
        /// <summary>
        /// Both scan times are in milliseconds.
        /// </summary>
        private const int MonitorScanTime = 5000;
        private const int DiagnoseScanTime = 1000;

        /// <summary>
        /// Written from the diagnose task; it holds the last report accepted before cancellation,
        /// or null if there is none yet.
        /// </summary>
        public DiagnosticsInfo diagnosticsInfo;
        private CancellationTokenSource _diagnose;

        public void CM4DeviceTaskRun(uint moduleId)
        {
            // The loop never ends; IsBackground lets the process exit while it is still running.
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        DiagnosticsInfo info = Read("");
                        // A NaN reading compares false against the limit, so an unreadable value
                        // clears its error instead of raising it.
                        ErrorHandler.GetInstance().UpdateError(moduleId, 100u, info.CpuTemperature > MaxCpuTemperature);
                        ErrorHandler.GetInstance().UpdateError(moduleId, 101u, info.MemoryUsage > MaxMemoryUsage);
                        ErrorHandler.GetInstance().UpdateError(moduleId, 102u, info.DiskUsage > MaxDiskUsage);
                    }
                    catch (Exception er)
                    {
                        Log.Error(er);
                    }
                    Thread.Sleep(MonitorScanTime);
                }
            }) { IsBackground = true, Priority = ThreadPriority.Lowest }.Start();
        }
        public RespMsg BeginDiagnose(string name, Action<DiagnosticsInfo> callback)
        {
            StopDiagnose();
            // Each run captures its own token source, so a loop still mid-read after a restart
            // checks its own cancellation, not the new run's.
            CancellationTokenSource diagnose = new CancellationTokenSource();
            _diagnose = diagnose;
            Task.Run(() =>
            {
                do
                {
                    try
                    {
                        DiagnosticsInfo info = Read(name);
                        // Checked after the read, so a report finished after StopDiagnose is
                        // dropped and neither overwrites diagnosticsInfo nor reaches the callback.
                        if (!diagnose.IsCancellationRequested)
                        {
                            diagnosticsInfo = info;
                            callback?.Invoke(info);
                        }
                    }
                    catch (Exception er)
                    {
                        Log.Error(er);
                    }
                }
                while (!diagnose.Token.WaitHandle.WaitOne(DiagnoseScanTime));
            });
            return new RespMsg() { Success = true, Info = $"<{name}> diagnose started" };
        }
        public RespMsg StopDiagnose()
        {
            _diagnose?.Cancel();
            _diagnose = null;
            return new RespMsg() { Success = true, Info = "diagnose stopped" };
        }
        private DiagnosticsInfo Read(string name)
        {
            DiagnosticsInfo info = new DiagnosticsInfo() { Name = name, Time = DateTime.Now };
            if (File.Exists(ThermalFile))
            {
                // The file holds millidegrees, so 48500 becomes 48.5 °C.
                info.CpuTemperature = double.Parse(File.ReadAllText(ThermalFile).Trim(), CultureInfo.InvariantCulture) / 1000;
            }
            // /proc/meminfo lines look like "MemAvailable:   24397268 kB".
            var mem = File.ReadAllLines("/proc/meminfo").Select(l => l.Split(':')).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => double.Parse(p[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture));
            if (mem.ContainsKey("MemTotal") && mem.ContainsKey("MemAvailable"))
            {
                // For example, MemTotal 8000000 and MemAvailable 2000000 give 100 × (1 − 0.25) =
                // 75%.
                info.MemoryUsage = 100 * (1 - mem["MemAvailable"] / mem["MemTotal"]);
            }
            // As df counts it: used / (used + available to users).
            DriveInfo root = new DriveInfo("/");
            double used = root.TotalSize - root.TotalFreeSpace;
            // Space reserved for root is left out of both terms: with 100 GB total, 40 GB free and
            // 35 GB available, used is 60 GB and usage is 60 / 95 ≈ 63%.
            info.DiskUsage = 100 * used / (used + root.AvailableFreeSpace);
            return info;
        }
    }
}
