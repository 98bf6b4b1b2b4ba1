// The host's part, and no more: loads CMBoard on the stand-ins from stubs/ and drives it from commands
// typed one a line on standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Device.Gpio;
using System.IO;
using System.Linq;
using Stubs;
using UniLib.DataDef;
using UniLib.Modules;

StandInGpioDriver driver = new StandInGpioDriver();
Dictionary<int, StandInPca95x4> chips = new Dictionary<int, StandInPca95x4>();
HostSysCtrl sysCtrl = new HostSysCtrl();
CMBoard board = new CMBoard()
{
    GPIOCtrl = new GpioController(driver),
    CreateI2cDevice = settings => chips[settings.DeviceAddress] = new StandInPca95x4(settings),
    SysCtrl = sysCtrl,
};
// Prints one "name=value" line for each data point the board reports as changed.
board.DataChanged += datas => datas.ForEach(d => Console.WriteLine($"{d.Name}={d.Value}"));

string configDir = Path.Combine(AppContext.BaseDirectory, "Config");
// Both paths come from the arguments only when at least two are given. A single argument is
// ignored and the Config defaults are used.
string sysCfg = args.Length >= 2 ? args[0] : Path.Combine(configDir, "CMBoardSysCfg.xml");
string usrCfg = args.Length >= 2 ? args[1] : Path.Combine(configDir, "CMBoardUsrCfg.xml");
Console.WriteLine($"Init: {board.Init(sysCfg, usrCfg)}");
Console.WriteLine("Errors: " + string.Join(", ", board.GetErrorCfgs().Select(e => $"{e.ModuleId}-{e.ErrorId}")));
board.Run();
Console.WriteLine($"Name: {board.GetName()}  Version: {board.GetVersion()}  SN: {board.SN}");

const string Usage = "usage: state <RUNState> | set <name> <value> | get <name> | data <name> <value> | in <name> <0|1> | rgb | bcd | cfg | save | diag | stop | quit";
string line;
// The loop ends at end of input or on "quit", and the board is disposed after it.
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Joins the verb with its argument count, e.g. "set Relay_1 1" becomes "set/2", so each branch
    // checks arity by string equality. An empty line gives "", which falls through to the usage
    // text.
    string cmd = a.Length > 0 ? a[0] + "/" + (a.Length - 1) : "";
    double value = 0;
    // Parsed with the current culture, and only for three-token lines.
    bool number = a.Length == 3 && double.TryParse(a[2], out value);
    // Enum.TryParse also accepts numeric text such as "7". IsDefined rejects any value outside
    // RUNState.
    if (cmd == "state/1" && Enum.TryParse(a[1], out RUNState state) && Enum.IsDefined(state))
    {
        board.SetRunState(state);
        Console.WriteLine("done");
    }
    else if (cmd == "set/2" && number)
    {
        Console.WriteLine(board.SetMtdValue(new MtdValue() { Name = a[1], Params = { new MtdParam() { Value = value } } }));
    }
    else if (cmd == "get/1")
    {
        DataStruct data = board.GetData(a[1]);
        Console.WriteLine(data == null ? "null" : $"{data.Name}={data.Value} set={data.Set}");
    }
    else if (cmd == "data/2" && number)
    {
        // No board call is made here. The board sees the value when it next asks ISysCtrl.GetData
        // for that name.
        sysCtrl.Values[a[1]] = value;
        Console.WriteLine("done");
    }
    else if (cmd == "in/2" && (a[2] == "0" || a[2] == "1"))
    {
        // Matches by name and by any pin mode other than Output. Every match is set, and the count
        // may be zero.
        List<CMBoardGPIOCfg> inputs = board.cfg().Select(s => s.Cfg).Where(c => c.Name == a[1] && c.PinMode != PinMode.Output).ToList();
        foreach (CMBoardGPIOCfg c in inputs)
        {
            if (c.Addr == 0) driver.SetInput(c.BitIndex, a[2] == "1");
            else chips[c.Addr].SetInput(c.BitIndex, a[2] == "1");
        }
        Console.WriteLine($"{inputs.Count} input pin(s) set");
    }
    else if (cmd == "rgb/0") Console.WriteLine(board.GetLedRGBA().Result);
    else if (cmd == "bcd/0") Console.WriteLine(board.GetBCDValue());
    else if (cmd == "cfg/0")
    {
        foreach (CMBoardGPIOStatus s in board.cfg())
            Console.WriteLine($"{s.Cfg.Name} Addr={s.Cfg.Addr} Bit={s.Cfg.BitIndex} {s.Cfg.PinMode} value={(s.ActValue ? 1 : 0)}");
    }
    else if (cmd == "save/0") Console.WriteLine(board.SaveCMBoardSysCfg(board.cfg().Select(s => s.Cfg).ToList()));
    else if (cmd == "diag/0")
    {
        RespMsg resp = board.BeginDiagnose(d => Console.WriteLine($"diag {d.Name}: cpu={d.CpuTemperature:F1}C mem={d.MemoryUsage:F1}% disk={d.DiskUsage:F1}%"));
        Console.WriteLine($"{resp.Success} {resp.Info}");
    }
    else if (cmd == "stop/0")
    {
        RespMsg resp = board.StopDiagnose();
        Console.WriteLine($"{resp.Success} {resp.Info}");
    }
    else Console.WriteLine(Usage);
}
board.Dispose();

class HostSysCtrl : ISysCtrl
{
    public ConcurrentDictionary<string, double> Values = new ConcurrentDictionary<string, double>();
    public DataStruct GetData(string name)
    {
        // Names never set with "data" give null.
        return Values.TryGetValue(name, out double value) ? new DataStruct() { Name = name, Value = value, State = DataState.Valid } : null;
    }
}
