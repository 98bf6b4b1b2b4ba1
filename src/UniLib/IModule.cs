/*
 * Contracts between the host and its modules. IModule covers loading configuration, running,
 * taking method calls and reading data. IDiagnosable covers modules that can stream health
 * reports, and ISysCtrl covers the lookups a module makes back into the host. The host assigns
 * SysCtrl, and the example and the test bench each supply their own.
 */
using System;
using System.Collections.Generic;
using UniLib.DataDef;

namespace UniLib.Modules
{
    /// <summary>
    /// 主机（系统控制器）加载的模块。
    /// </summary>
    public interface IModule
    {
        event ModuleDef.DataChangedFunc DataChanged;
        event ModuleDef.ModuleStateFunc StateChanged;
        ISysCtrl SysCtrl { get; set; }
        IModule Parent { get; set; }
        string SN { get; set; }
        List<IModule> GetChildren();
        bool Init(string sysCfg, string usrCfg);
        void Run();
        void SetModules(List<IModule> modules);
        void SetRunState(RUNState state);
        bool SetMtdValue(MtdValue data);
        bool SetDataRange(string key, double Min, double Max);
        string GetName();
        List<ErrorCfg> GetErrorCfgs();
        List<MtdItem> GetMtdItems();
        DataStruct GetData(string key);
        ModuleState GetState();
        string GetVersion();
    }
    public interface IDiagnosable
    {
        RespMsg BeginDiagnose(Action<DiagnosticsInfo> callback);
        DiagnosticsInfo GetDiagnosticsInfo();
        RespMsg StopDiagnose();
    }
    /// <summary>
    /// 系统控制器，由主机交给模块。
    /// </summary>
    public interface ISysCtrl
    {
        DataStruct GetData(string name);
    }
}
