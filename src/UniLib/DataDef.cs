/*
 * Plain data types passed between the host and its modules: data points, run states, method calls
 * and their parameters, error descriptions, replies and diagnostics reports. Only DiagnosticsInfo
 * sets defaults beyond empty strings and lists. Its three readings start at NaN, so a value that
 * was never read can be told apart from zero.
 */
using System;
using System.Collections.Generic;

namespace UniLib.DataDef
{
    public enum DataState
    {
        Valid
    }
    /// <summary>
    /// 一个数据点：实际值、设定值和范围。
    /// </summary>
    public class DataStruct
    {
        public string Name { get; set; } = "";
        public double Value { get; set; }
        public double Set { get; set; }
        public double Max { get; set; }
        public double Min { get; set; }
        public DataState State { get; set; }
    }
    /// <summary>
    /// 运行状态；Standby 在最后，SetRunState 依次遍历它之前的状态。
    /// </summary>
    public enum RUNState
    {
        NotReady,
        Ready,
        PreRun,
        Run,
        Error,
        Standby
    }
    public class MtdParam
    {
        public double Value { get; set; }
        public double MaxValue { get; set; }
    }
    /// <summary>
    /// 方法调用：名称和参数。
    /// </summary>
    public class MtdValue
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so a collection initializer like Params = { ... } adds to it
        /// instead of replacing it.
        /// </summary>
        public List<MtdParam> Params { get; set; } = new List<MtdParam>();
    }
    /// <summary>
    /// 模块提供的方法，保存在系统配置的 MtdList 中。
    /// </summary>
    public class MtdItem
    {
        public string Name { get; set; } = "";
        public List<MtdParam> Params { get; set; } = new List<MtdParam>();
    }
    public enum ErrorType
    {
        WARNING
    }
    public class ErrorCfg
    {
        public uint ModuleId { get; set; }
        public uint ErrorId { get; set; }
        public ErrorType Type { get; set; }
        public string Desc { get; set; } = "";
    }
    public class ClientCmd
    {
    }
    public class UpgradeInfo
    {
    }
    public enum ModuleState
    {
        Ready
    }
    public class ModuleDef
    {
        /// <summary>
        /// DataChanged delivers a whole batch of changed points in one call.
        /// </summary>
        public delegate void DataChangedFunc(List<DataStruct> datas);
        public delegate void ModuleStateFunc(ModuleState state);
    }
    public class RespMsg
    {
        public bool Success { get; set; }
        public string Info { get; set; } = "";
    }
    /// <summary>
    /// CM4 的诊断数据；读不到的值为 NaN。
    /// </summary>
    public class DiagnosticsInfo
    {
        public string Name { get; set; } = "";
        public DateTime Time { get; set; }
        public double CpuTemperature { get; set; } = double.NaN;  // °C
        public double MemoryUsage { get; set; } = double.NaN;     // %
        public double DiskUsage { get; set; } = double.NaN;       // %
    }
}
