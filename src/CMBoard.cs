/*
 * Drives a board's digital I/O. Local pins go through a GpioController, and pins with a non-zero
 * Addr go through PCA95x4 expanders on I2C; every pin is described by a CMBoardGPIOCfg. Init loads
 * the XML system and user configs, opens each pin at its default level and then starts three
 * background pollers. One poller drives the RGB status LED from the highest-priority active LED
 * entry, one reports input presses through DataChanged, and one mirrors named system data values
 * onto bound pins. Hardware access is serialized by locking the instance. On Windows no controller
 * is created, so the hardware steps, pollers and most setters are skipped. Init must run before
 * any other member, because nearly all of them read the loaded configs.
 */
using Iot.Device.Pca95x4;
using System;
using System.Collections.Generic;
using System.Device.Gpio;
using System.Device.I2c;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using UniLib.Common;
using UniLib.DataDef;
using UniLib.Logger;

namespace UniLib.Modules
{

    /// <summary>
    /// Throughout the class a pin's logical value is its physical level XOR Cfg.IsReverse. For
    /// example, with IsReverse true a logical true drives the pin Low. GetGPIO and SetGPIO work
    /// with physical levels, and their callers apply the XOR.
    /// </summary>
    public class CMBoard : IModule, IDisposable, IDiagnosable
    {
        public static double FlowScale = 100;
        public static int MFCNum = 8;
        public static int CalibNum = 6;
        public static int SetNum = 6;
        public static int SpanNum = 6;

        public string ErrorMsg { get; set; } = "";
        private bool _disposed = false;
        /// <summary>
        /// Starts at 150, then GetErrorCfgs overwrites it with the configured ModuleId. Run passes
        /// whatever value it holds at that moment to the CM4 task and to the RTC error, so
        /// GetErrorCfgs should run first for the two to agree.
        /// </summary>
        public uint CM4DeviceModuleId { get; set; } = 150;

        private CM4Device cm4Device = new CM4Device();
        /// <summary>
        /// Forwards to the CM4 helper under the board name. If _sysCfg is not loaded yet, the
        /// exception is logged and a RespMsg carrying only the message is returned.
        /// </summary>
        public RespMsg BeginDiagnose(Action<DiagnosticsInfo> callback)
        {
            RespMsg result = new RespMsg();
            try
            {
                return cm4Device.BeginDiagnose(_sysCfg.Name, callback);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                result.Info = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Returns the diagnosticsInfo field of the CM4 helper directly, with no try/catch.
        /// </summary>
        public DiagnosticsInfo GetDiagnosticsInfo()
        {
            return cm4Device.diagnosticsInfo;
        }
        /// <summary>
        /// Same error handling as BeginDiagnose: any exception becomes a logged RespMsg with its
        /// message in Info.
        /// </summary>
        public RespMsg StopDiagnose()
        {
            RespMsg result = new RespMsg();
            try
            {
                return cm4Device.StopDiagnose();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                result.Info = ex.Message;
            }
            return result;
        }
        private CMBoardSysCfg _sysCfg;
        private CMBoardUsrCfg _usrCfg;
        private CMBoardStatus _status;
        /// <summary>
        /// Placeholder that Init replaces with GetBoardVersion's result, which is an empty string
        /// if that call fails.
        /// </summary>
        private string _version = "-------------";
        /// <summary>
        /// Remains null on Windows. Run, SetRunState, SetMtdValue, GetData, GetLedRGBA, SetGPIO and
        /// GetGPIO treat null as "no hardware" and return early.
        /// </summary>
        public GpioController GPIOCtrl;
        /// <summary>
        /// Public and assignable, so a different factory can be set before Init. Init calls it at
        /// most once per distinct expander ID.
        /// </summary>
        public Func<I2cConnectionSettings, I2cDevice> CreateI2cDevice = I2cDevice.Create;
        /// <summary>
        /// One expander per CMBoardGPIOCfg.ID. The first config seen with an ID fixes that
        /// expander's bus and address.
        /// </summary>
        private Dictionary<int, Pca95x4> _gpioChips = new Dictionary<int, Pca95x4>();
        /// <summary>
        /// LED definitions keyed by name. Later list entries with the same name overwrite earlier
        /// ones.
        /// </summary>
        private Dictionary<string, CMBoardLedCfg> _ledCfgs = new Dictionary<string, CMBoardLedCfg>();

        /// <summary>
        /// The three RGB LED lines are local pins (Addr 0), numbered by the enum value.
        /// </summary>
        private CMBoardGPIOCfg led_red = new CMBoardGPIOCfg() { Addr = 0, BitIndex = (int)CMBoardGPIOID.LED_RED };
        private CMBoardGPIOCfg led_green = new CMBoardGPIOCfg() { Addr = 0, BitIndex = (int)CMBoardGPIOID.LED_GREEN };
        private CMBoardGPIOCfg led_blue = new CMBoardGPIOCfg() { Addr = 0, BitIndex = (int)CMBoardGPIOID.LED_BLUE };
        private string _usrCfgFile = "";
        private string sysCfgPath = "";
        private List<IModule> _modules = new List<IModule>();
        /// <summary>
        /// The previous run state. SetRunState uses it so that a pulse output fires only when the
        /// state actually changes.
        /// </summary>
        private RUNState _lastState = RUNState.Standby;
        /// <summary>
        /// Builds a fresh list pairing each status entry with a cloned copy of its config and a
        /// freshly read logical value. An entry is matched by ID and BitIndex in the current
        /// _sysCfg.GPIOList. After SaveCMBoardSysCfg replaces that list, status entries with no
        /// match are left out. On an exception the items gathered so far are returned.
        /// </summary>
        public List<CMBoardGPIOStatus> cfg()
        {
            List<CMBoardGPIOStatus> result = new List<CMBoardGPIOStatus>();
            try
            {

                foreach (CMBoardGPIOStatus io in _status.GPIOList)
                {
                    CMBoardGPIOCfg cfg = _sysCfg.GPIOList.FirstOrDefault(a => a.ID == io.Cfg.ID && a.BitIndex == io.Cfg.BitIndex);
                    if (cfg != null)
                    {
                        CMBoardGPIOStatus newio = new CMBoardGPIOStatus();
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            // With no hardware on Windows, the logical default stands in for the
                            // reading.
                            newio.ActValue = cfg.DefValue ^ cfg.IsReverse;
                        }
                        else
                        {
                            newio.ActValue = GetGPIO(cfg) ^ cfg.IsReverse;
                        }
                        newio.SetValue = io.SetValue;
                        newio.Cfg = mConfig.Clone(cfg);
                        result.Add(newio);
                    }
                }
            }
            catch (Exception er)
            {
                Log.Error(er);

            }
            return result;
        }

        public event ModuleDef.DataChangedFunc DataChanged;

        public event ModuleDef.ModuleStateFunc StateChanged;

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }

        /// <summary>
        /// Returns null rather than an empty list, so callers must check for null.
        /// </summary>
        public List<IModule> GetChildren()
        {
            return null;
        }

        /// <summary>
        /// Replaces the GPIO list in memory and writes the whole system config back to the path
        /// given to Init. The hardware and _status.GPIOList are not reconfigured. Returns false
        /// when no config is loaded, when the list is null, or on an exception; otherwise it
        /// returns XmlWrite's result.
        /// </summary>
        public bool SaveCMBoardSysCfg(List<CMBoardGPIOCfg> cMBoardGPIOCfgs)
        {
            try
            {
                if (_sysCfg != null && cMBoardGPIOCfgs != null)
                {
                    _sysCfg.GPIOList = cMBoardGPIOCfgs;
                    return mConfig.XmlWrite(sysCfgPath, _sysCfg);
                }
            }
            catch (Exception er)
            {
                Log.Error(er.Message + er.InnerException + er.StackTrace);
            }
            return false;
        }

        public bool Init(string sysCfg, string usrCfg)
        {
            try
            {
                sysCfgPath = sysCfg;
                _usrCfgFile = usrCfg;
                // When XmlRead yields null, a default config object is used so that later steps
                // always have a non-null config.
                _sysCfg = mConfig.XmlRead<CMBoardSysCfg>(sysCfg);
                if (_sysCfg == null)
                {
                    _sysCfg = new CMBoardSysCfg();
                }
                // Guarantees at least one entry, because each cfg.I2CIndex indexes this list. An
                // entry is passed as the bus ID argument of I2cConnectionSettings, while cfg.Addr
                // is passed as the device address.
                if (_sysCfg.I2CAddresses.Count == 0)
                {
                    _sysCfg.I2CAddresses.Add(0x0a);
                }
                _usrCfg = mConfig.XmlRead<CMBoardUsrCfg>(usrCfg);
                if (_usrCfg == null)
                {
                    _usrCfg = new CMBoardUsrCfg();
                }
                _status = new CMBoardStatus();
                _status.GPIOList.Clear();
                _version = GetBoardVersion();
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // The ??= keeps a controller that was assigned before Init was called.
                    GPIOCtrl ??= new GpioController();
                }
                // Each pin has its own try, so one failing pin does not stop the rest. The status
                // entry is added before the hardware setup, so a pin whose setup failed still
                // appears in _status.
                foreach (CMBoardGPIOCfg cfg in _sysCfg.GPIOList)
                {
                    try
                    {
                        _status.GPIOList.Add(new CMBoardGPIOStatus() { Cfg = cfg });
                        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            // Addr 0 means BitIndex is a pin number on the local controller.
                            if (cfg.Addr == 0)
                            {
                                InitGPIO(cfg.BitIndex, cfg.PinMode);
                                if (cfg.PinMode == PinMode.Output)
                                {
                                    // Converts the logical default to a physical level. For
                                    // example, DefValue false with IsReverse true drives the pin
                                    // High.
                                    SetGPIO(cfg, cfg.DefValue ^ cfg.IsReverse);
                                }
                            }
                            else
                            {
                                // The expander is created once per ID. Later configs with the same
                                // ID reuse it even if their Addr or I2CIndex differ.
                                if (!_gpioChips.ContainsKey(cfg.ID))
                                {
                                    I2cConnectionSettings connsetting = new I2cConnectionSettings(_sysCfg.I2CAddresses[cfg.I2CIndex], cfg.Addr);
                                    I2cDevice i2cDevice = CreateI2cDevice(connsetting);
                                    _gpioChips[cfg.ID] = new Pca95x4(i2cDevice);
                                }
                                Pca95x4 gpioChip = _gpioChips[cfg.ID];
                                // In the PCA95x4 Configuration register a 1 bit makes the line an
                                // input, so true is written for every non-output mode.
                                gpioChip.WriteBit(Register.Configuration, cfg.BitIndex, cfg.PinMode != PinMode.Output);
                                if (cfg.PinMode == PinMode.Output)
                                {
                                    // The output latch is preset to the default level, so the pin
                                    // starts at its configured idle state.
                                    gpioChip.WriteBit(Register.OutputPort, cfg.BitIndex, cfg.DefValue ^ cfg.IsReverse);
                                }
                            }
                        }
                    }
                    catch (Exception er)
                    {
                        Log.Error(er);
                    }
                }
                // On Windows, Init stops here. The LED test, monitor threads and BCD mapping are
                // skipped, so the BCD lines stay null and SetBCD returns false.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return true;
                }
                // Blocking self-test: red, then blue, then green, 300 ms each, ending with green
                // lit. It adds about 900 ms to Init.
                if (_usrCfg.LedValid)
                {
                    InitGPIO(led_red.BitIndex, PinMode.Output);
                    InitGPIO(led_green.BitIndex, PinMode.Output);
                    InitGPIO(led_blue.BitIndex, PinMode.Output);
                    SetGPIO(led_red, PinValue.High);
                    SetGPIO(led_green, PinValue.Low);
                    SetGPIO(led_blue, PinValue.Low);
                    Thread.Sleep(300);
                    SetGPIO(led_red, PinValue.Low);
                    SetGPIO(led_blue, PinValue.High);
                    Thread.Sleep(300);
                    SetGPIO(led_blue, PinValue.Low);
                    SetGPIO(led_green, PinValue.High);
                    Thread.Sleep(300);
                }
                // The LED table is filled before the threads start, because ThreadLedMonitor reads
                // it from its first pass.
                foreach (CMBoardLedCfg led in _sysCfg.LedList)
                {
                    _ledCfgs[led.Name] = led;
                }
                // The threads are background threads, so they do not keep the process alive. Each
                // exits on its next loop check after Dispose sets _disposed.
                new Thread(ThreadLedMonitor) { IsBackground = true, Priority = ThreadPriority.Lowest }.Start();
                new Thread(ThreadKeyMonitor) { IsBackground = true, Priority = ThreadPriority.Lowest }.Start();
                new Thread(ThreadGPIOMonitor) { IsBackground = true, Priority = ThreadPriority.Lowest }.Start();
                // BCD lines are resolved by matching pin names. A name that matches nothing leaves
                // a null, which SetBCD checks for.
                _status.BCD.BitON = _sysCfg.GPIOList.FirstOrDefault(a => a.Name == _sysCfg.BCD.BitON);
                _status.BCD.Bit0 = _sysCfg.GPIOList.FirstOrDefault(a => a.Name == _sysCfg.BCD.Bit0);
                _status.BCD.Bit1 = _sysCfg.GPIOList.FirstOrDefault(a => a.Name == _sysCfg.BCD.Bit1);
                _status.BCD.Bit2 = _sysCfg.GPIOList.FirstOrDefault(a => a.Name == _sysCfg.BCD.Bit2);
                _status.BCD.Bit3 = _sysCfg.GPIOList.FirstOrDefault(a => a.Name == _sysCfg.BCD.Bit3);
                _status.BCD.BitStep = _sysCfg.GPIOList.FirstOrDefault(a => a.Name == _sysCfg.BCD.BitStep);
                return true;
            }
            catch (Exception er)
            {
                Log.Error(er.Message + er.InnerException + er.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Opens and sets the mode only if the pin is not already open. An already-open pin keeps
        /// its current mode; later direction changes go through ChangeDirection.
        /// </summary>
        private void InitGPIO(int pin, PinMode direction)
        {
            if (!GPIOCtrl.IsPinOpen(pin))
            {
                GPIOCtrl.OpenPin(pin);
                GPIOCtrl.SetPinMode(pin, direction);
            }
        }

        /// <summary>
        /// Reads four lines as a binary number weighted 8, 4, 2 and 1 after applying the reverse
        /// flags. For example, logical Bit3 and Bit0 set with Bit2 and Bit1 clear gives 9. Any
        /// exception, including a null bit config, yields 0.
        /// </summary>
        public int GetBCDValue()
        {
            try
            {
                return AConvert.ToInt32(GetGPIO(_status.BCD.Bit3) ^ _status.BCD.Bit3.IsReverse) * 8
                    + AConvert.ToInt32(GetGPIO(_status.BCD.Bit2) ^ _status.BCD.Bit2.IsReverse) * 4
                    + AConvert.ToInt32(GetGPIO(_status.BCD.Bit1) ^ _status.BCD.Bit1.IsReverse) * 2
                    + AConvert.ToInt32(GetGPIO(_status.BCD.Bit0) ^ _status.BCD.Bit0.IsReverse) * 1;
            }
            catch (Exception er)
            {
                Log.Error(er);
                return 0;
            }

        }

        /// <summary>
        /// Takes a logical value, converts it to a physical level and writes it on the thread pool.
        /// SetGPIO logs its own exceptions, so the task completes normally.
        /// </summary>
        public Task SetGPIOTask(CMBoardGPIOCfg cfg, PinValue value)
        {
            return Task.Run(() =>
            {
                bool act = (value == PinValue.High) ^ cfg.IsReverse;
                SetGPIO(cfg, act);
            });
        }
        /// <summary>
        /// Writes a physical level. For expander pins it also reads the bit back into the matching
        /// status entry's ActValue, matched by Name, Addr and BitIndex. Local pins do not update
        /// _status here.
        /// </summary>
        private void SetGPIO(CMBoardGPIOCfg cfg, PinValue value)
        {
            try
            {
                // The same lock is taken by GetGPIO and ChangeDirection. The nested GetGPIO call
                // re-enters the lock on the same thread, which Monitor allows.
                lock (this)
                {
                    if (GPIOCtrl == null) return;
                    if (cfg.Addr == 0)
                    {
                        GPIOCtrl.Write(cfg.BitIndex, value);
                    }
                    else
                    {
                        // Throws KeyNotFoundException if this ID's expander was not created during
                        // Init; the catch below logs it.
                        _gpioChips[cfg.ID].WriteBit(Register.OutputPort, cfg.BitIndex, value == PinValue.High);
                        CMBoardGPIOStatus gpioStatus = _status.GPIOList.Find(c => (c.Cfg.Name == cfg.Name && c.Cfg.Addr == cfg.Addr && c.Cfg.BitIndex == cfg.BitIndex));
                        if (gpioStatus != null)
                        {
                            gpioStatus.ActValue = GetGPIO(cfg) ^ cfg.IsReverse;
                        }
                    }
                }
            }
            catch (Exception er)
            {
                Log.Error(er);
            }



        }
        /// <summary>
        /// Moves an external counter from its current reading to value by pulsing BitStep. Each
        /// pulse takes 200 ms. A reading of 0 returns true without stepping. The target must be
        /// within 1..range.
        /// </summary>
        public bool SetBCD(int value, int range)
        {
            try
            {
                if (_status.BCD.BitStep == null || _status.BCD.Bit0 == null
                    || _status.BCD.Bit1 == null || _status.BCD.Bit2 == null
                    || _status.BCD.Bit3 == null)
                {
                    return false;
                }
                int val = GetBCDValue();
                if (val == 0)
                {
                    return true;
                }
                if (value > range || value <= 0)
                {
                    return false;
                }
                // Steps forward only, wrapping at range. For example, with range 10, current 7 and
                // target 3: diff = 3 - 7 + 10 = 6 pulses. A target equal to the current value
                // gives 0 pulses.
                int diff = value - val;
                if (diff < 0) diff += range;
                for (int i = 0; i < diff; i++)
                {
                    // A physical !IsReverse is logical true, so each pulse goes logical on and
                    // then back off.
                    SetGPIO(_status.BCD.BitStep, !_status.BCD.BitStep.IsReverse);
                    Thread.Sleep(100);
                    SetGPIO(_status.BCD.BitStep, _status.BCD.BitStep.IsReverse);
                    Thread.Sleep(100);
                }
                Log.Info($"<{_sysCfg.Name}> Step BCD(range={range}) value from {val} to {value}, step {diff} times");
                return true;
            }
            catch (Exception er)
            {
                Log.Error(er);
            }
            return false;
        }

        /// <summary>
        /// Performs the read synchronously and discards the result; the returned task is already
        /// complete.
        /// </summary>
        public Task GetGPIOTask(CMBoardGPIOCfg cfg)
        {
            GetGPIO(cfg);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Returns "ff0000ff" when there is no controller. Otherwise each channel is "ff" or "00"
        /// from its physical level, followed by an alpha of "ff". For example, red and blue High
        /// gives "ff00ffff".
        /// </summary>
        public Task<string> GetLedRGBA()
        {
            if (GPIOCtrl == null)
                return Task.FromResult("ff0000ff");
            string red = GetGPIO(led_red) ? "ff" : "00";
            string green = GetGPIO(led_green) ? "ff" : "00";
            string blue = GetGPIO(led_blue) ? "ff" : "00";
            return Task.FromResult(red + green + blue + "ff");
        }
        /// <summary>
        /// Returns the physical level. For expander pins, outputs are read from the OutputPort
        /// latch and other modes from the InputPort register.
        /// </summary>
        private bool GetGPIO(CMBoardGPIOCfg cfg)
        {
            lock (this)
            {
                if (GPIOCtrl == null) return false;
                if (cfg.Addr == 0)
                {
                    return GPIOCtrl.Read(cfg.BitIndex) == PinValue.High;
                }
                else
                {
                    if (cfg.PinMode == PinMode.Output)
                    {
                        return _gpioChips[cfg.ID].ReadBit(Register.OutputPort, cfg.BitIndex);
                    }
                    else
                    {
                        return _gpioChips[cfg.ID].ReadBit(Register.InputPort, cfg.BitIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once without a controller. Otherwise it starts the CM4 task and checks the
        /// RTC asynchronously: two readings taken 2 s apart must increase, or error 110 is raised.
        /// If the RTC file is absent or unparsable, both readings are 0 and the error is raised.
        /// </summary>
        public void Run()
        {
            try
            {
                if (GPIOCtrl == null)
                {
                    return;
                }
                cm4Device.CM4DeviceTaskRun(CM4DeviceModuleId);

                Task.Run(async () =>
                {
                    if (_usrCfg.IsRTCError)
                    {
                        double rtcx = GetRTC();
                        Log.Info($"RTC时间:{rtcx}");
                        await Task.Delay(2000);
                        double rtcy = GetRTC();
                        Log.Info($"RTC时间:{rtcy}");
                        if (rtcy <= rtcx)
                        {
                            ErrorHandler.GetInstance().UpdateError(CM4DeviceModuleId, 110u, true);
                        }
                    }
                });
                // Reads /proc/cpuinfo. If that throws, the catch logs it and SN keeps its previous
                // value.
                SN = GetBoardSN();
            }
            catch (Exception er)
            {
                Log.Error(er);
            }

        }

        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
        }
        /// <summary>
        /// Uses the same Configuration-register rule as Init. Unlike SetGPIO, it has no null check
        /// on GPIOCtrl and relies on its caller to have checked.
        /// </summary>
        private void ChangeDirection(CMBoardGPIOCfg gpio, PinMode mode)
        {
            lock (this)
            {
                if (gpio.Addr == 0)
                {
                    GPIOCtrl.SetPinMode(gpio.BitIndex, mode);
                }
                else
                {
                    _gpioChips[gpio.ID].WriteBit(Register.Configuration, gpio.BitIndex, mode != PinMode.Output);
                }
            }
        }
        /// <summary>
        /// For each RUNState below Standby, lights the LED of that name only for the requested
        /// state and drives the outputs bound to it. _lastState is updated in the finally block,
        /// even when an exception interrupts the loop.
        /// </summary>
        public void SetRunState(RUNState state)
        {
            try
            {
                if (GPIOCtrl == null)
                {
                    return;
                }
                // Enum values are stepped from 0 up to but not including Standby. Standby itself
                // is never visited, so passing Standby turns every such LED and level output off.
                for (RUNState item = 0; item < RUNState.Standby; item++)
                {
                    SetLed(item.ToString(), item == state);
                    List<CMBoardGPIOCfg> cfgs = _sysCfg.GPIOList.FindAll(a => a.BindName == item.ToString() && a.PinMode == PinMode.Output);
                    if (cfgs != null && cfgs.Count > 0)
                    {
                        foreach (var gso in cfgs)
                        {
                            // A pulse output fires only on entry into its bound state. It goes to
                            // the opposite of its default, and after PulseTime ms a pool task
                            // restores the default.
                            if (gso.IsPulse)
                            {
                                if (gso.BindName == state.ToString() && _lastState != state)
                                {
                                    Log.Info($"--->User triggerred the {gso.BindName} signal,set {gso.Addr}-{gso.BitIndex} to {!gso.DefValue}");
                                    SetGPIO(gso, !gso.DefValue ^ gso.IsReverse);
                                    Task.Run(() =>
                                    {
                                        Thread.Sleep(gso.PulseTime);
                                        Log.Info($"{gso.PulseTime}ms delay finished,set {gso.Addr}-{gso.BitIndex} back to {gso.DefValue}");
                                        SetGPIO(gso, gso.DefValue ^ gso.IsReverse);
                                    });
                                }
                            }
                            else
                            {
                                // == binds tighter than ^, so this is (item == state) XOR
                                // IsReverse: logical on only for the current state.
                                SetGPIO(gso, item == state ^ gso.IsReverse);
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                Log.Error(er);
            }
            finally
            {
                _lastState = state;
            }
        }
        /// <summary>
        /// Dispatches by name to an LED, then to GPIO outputs, then to the BCD counter. Returns
        /// true only if one of these handled the request.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            try
            {
                if (GPIOCtrl == null)
                {
                    return false;
                }
                if (_ledCfgs.ContainsKey(data.Name))
                {
                    // Only this branch checks Params. In the other branches an empty Params list
                    // raises an exception, which the catch turns into false.
                    if (data.Params.Count < 1)
                    {
                        return false;
                    }
                    SetLed(data.Name, Convert.ToBoolean(data.Params[0].Value));
                    return true;
                }
                else
                {
                    List<CMBoardGPIOStatus> gpios = _status.GPIOList.FindAll(a => a.Cfg.Name == data.Name && a.Cfg.PinMode == PinMode.Output);
                    // Also picks pins listed under an alternate OptOutName. Such pins are switched
                    // to output for the write and then returned to their configured mode.
                    gpios.AddRange(_status.GPIOList.FindAll(a => !string.IsNullOrEmpty(a.Cfg.OptOutName) && a.Cfg.OptOutName == data.Name));
                    foreach (CMBoardGPIOStatus gpio in gpios)
                    {
                        if (gpio != null)
                        {
                            bool optOut = !string.IsNullOrEmpty(gpio.Cfg.OptOutName);
                            if (optOut)
                            {
                                ChangeDirection(gpio.Cfg, PinMode.Output);
                            }
                            gpio.SetValue = AConvert.ToBoolean(data.Params[0].Value);
                            SetGPIO(gpio.Cfg, gpio.SetValue ^ gpio.Cfg.IsReverse);
                            // For pulse pins the default level and the original direction are
                            // restored after PulseTime ms on a pool task. For non-pulse pins the
                            // direction is restored immediately after the write.
                            if (gpio.Cfg.IsPulse)
                            {
                                Task.Run(() =>
                                {
                                    Thread.Sleep(gpio.Cfg.PulseTime);
                                    Log.Info($"{gpio.Cfg.PulseTime}ms delay finished, set {gpio.Cfg.Addr}-{gpio.Cfg.BitIndex} back to {gpio.Cfg.DefValue}");
                                    SetGPIO(gpio.Cfg, gpio.Cfg.DefValue ^ gpio.Cfg.IsReverse);
                                    if (optOut)
                                    {
                                        ChangeDirection(gpio.Cfg, gpio.Cfg.PinMode);
                                    }
                                });
                            }
                            else
                            {
                                if (optOut)
                                {
                                    ChangeDirection(gpio.Cfg, gpio.Cfg.PinMode);
                                }
                            }
                            // Notification runs on the pool. NotifyOutputChanged returns without
                            // raising DataChanged for OptOutName pins.
                            Task.Run(() =>
                            {
                                NotifyOutputChanged(gpio);
                            });
                        }
                    }
                    // If no GPIO matched, control falls through to the BCD check.
                    if (gpios.Count > 0)
                    {
                        return true;
                    }
                }
                if (data.Name == _sysCfg.BCD.Name)
                {
                    int val = AConvert.ToInt32(data.Params[0].Value);
                    // The range is the MaxValue of the first parameter of the method item with
                    // this name. A missing item throws, and the catch returns false.
                    int range = AConvert.ToInt32(_sysCfg.MtdList.Find(a => a.Name == data.Name).Params[0].MaxValue);
                    return SetBCD(val, range);
                }
            }
            catch (Exception er)
            {
                Log.Error(er.Message + er.InnerException + er.StackTrace);
            }
            return false;
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public string GetName() { return _sysCfg.Name; }

        /// <summary>
        /// Side effects: sets CM4DeviceModuleId and every configured error's ModuleId to the
        /// configured ModuleId. It then appends the four built-in errors that are not already
        /// present by (ModuleId, ErrorId). Because it returns and extends the config's own list,
        /// repeated calls add no duplicates.
        /// </summary>
        public List<ErrorCfg> GetErrorCfgs()
        {
            CM4DeviceModuleId = _sysCfg.ModuleId;
            foreach (var item in _sysCfg.ErrorList)
            {
                item.ModuleId = _sysCfg.ModuleId;
            }
            List<ErrorCfg> defaultlist = new List<ErrorCfg>() {
                new ErrorCfg { ModuleId = CM4DeviceModuleId, ErrorId = 100u, Type = ErrorType.WARNING, Desc = "CPU温度过高!" },
                new ErrorCfg { ModuleId = CM4DeviceModuleId, ErrorId = 102u, Type = ErrorType.WARNING, Desc = "磁盘空间即将耗尽,请及时清理!" },
                new ErrorCfg { ModuleId = CM4DeviceModuleId, ErrorId = 101u, Type = ErrorType.WARNING, Desc = "系统内存资源不足!" },
                new ErrorCfg { ModuleId = CM4DeviceModuleId, ErrorId = 110u, Type = ErrorType.WARNING, Desc = "The time module is incorrect!" }
            };
            foreach (var x in defaultlist)
            {
                if (!_sysCfg.ErrorList.Any(a => a.ModuleId == x.ModuleId && a.ErrorId == x.ErrorId))
                {
                    _sysCfg.ErrorList.Add(x);
                }
            }
            return _sysCfg.ErrorList;
        }
        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }
        /// <summary>
        /// Among status entries with this name, returns the first whose ActValue is true, or the
        /// first entry otherwise. Returns null without a controller or when nothing matches.
        /// </summary>
        public DataStruct GetData(string key)
        {
            try
            {
                if (GPIOCtrl == null)
                {
                    return null;
                }
                List<CMBoardGPIOStatus> gpios = _status.GPIOList.FindAll(a => a.Cfg.Name == key);
                if (gpios != null && gpios.Count > 0)
                {
                    CMBoardGPIOStatus gpio = gpios[0];
                    foreach (CMBoardGPIOStatus status in gpios)
                    {
                        if (status.ActValue)
                        {
                            gpio = status;
                            break;
                        }
                    }
                    return GetGPIOData(gpio);
                }
            }
            catch (Exception er)
            {
                Log.Error(er);
            }
            return null;
        }

        /// <summary>
        /// Always reports Ready, whatever the hardware state.
        /// </summary>
        public ModuleState GetState()
        {
            return ModuleState.Ready;
        }

        public string GetVersion()
        {
            return _version;
        }
        /// <summary>
        /// Prefixes the executing assembly's version. On failure it sets ErrorMsg and returns an
        /// empty string.
        /// </summary>
        public string GetBoardVersion()
        {
            try
            {
                return "CMBoard_V" + mConfig.GetVersion(Assembly.GetExecutingAssembly());
            }
            catch (Exception er)
            {
                Log.Error(er.Message + er.InnerException + er.StackTrace);
                ErrorMsg = er.Message;
            }
            return "";

        }
        /// <summary>
        /// Takes the first line starting with "Serial" and skips the colon plus one character after
        /// it. For example, "Serial\t: abc" gives "abc". Returns dashes if no such line exists, and
        /// throws if the file cannot be read.
        /// </summary>
        public string GetBoardSN()
        {
            string[] cpuInfo = File.ReadAllLines("/proc/cpuinfo", Encoding.UTF8);
            for (int i = 0; i < cpuInfo.Length; i++)
            {
                if (cpuInfo[i].StartsWith("Serial"))
                {
                    return cpuInfo[i].Substring(cpuInfo[i].IndexOf(':') + 2);
                }
            }
            return "---------";
        }
        /// <summary>
        /// Parses rtc_time as HH:MM:SS into seconds since midnight; for example, 12:00:05 gives
        /// 43205. Returns 0 when the file or the pattern is missing.
        /// </summary>
        private double GetRTC()
        {
            string filePath = @"/proc/driver/rtc";

            if (File.Exists(filePath))
            {
                string content = File.ReadAllText(filePath);
                string pattern = @"rtc_time\s+:\s+(\d{2}:\d{2}:\d{2})";
                Match match = Regex.Match(content, pattern);
                if (match.Success)
                {
                    TimeSpan time = TimeSpan.Parse(match.Groups[1].Value);
                    return time.TotalSeconds;
                }
            }
            return 0;
        }



        /// <summary>
        /// Refreshes the pin's logical value from hardware, then reports GetData for its name.
        /// Because GetData prefers the first active entry with that name, the reported entry can be
        /// a different pin sharing the name.
        /// </summary>
        private void NotifyOutputChanged(CMBoardGPIOStatus gpio)
        {
            if (!string.IsNullOrEmpty(gpio.Cfg.OptOutName))
            {
                return;
            }
            gpio.ActValue = GetGPIO(gpio.Cfg) ^ gpio.Cfg.IsReverse;
            DataStruct data = GetData(gpio.Cfg.Name);
            if (DataChanged != null && data != null)
            {
                DataChanged(new List<DataStruct>() { data });
            }
        }

        /// <summary>
        /// Keeps _status.LedList as the set of currently active LED names. The effective state is
        /// onoff XOR IsReverse; a name is added once when on and removed when off. Unknown names
        /// are ignored. The list lock is shared with ThreadLedMonitor.
        /// </summary>
        private void SetLed(string ledname, bool onoff)
        {
            try
            {
                if (!_ledCfgs.ContainsKey(ledname))
                {
                    return;
                }
                CMBoardLedCfg cfg = _ledCfgs[ledname];
                lock (_status.LedList)
                {
                    CMBoardLedSatus sta = _status.LedList.Find(a => a.ID == ledname);
                    if (((onoff ^ cfg.IsReverse) == false) && sta != null)
                    {
                        _status.LedList.Remove(sta);
                    }
                    else
                    if ((onoff ^ cfg.IsReverse) && sta == null)
                    {
                        _status.LedList.Add(new CMBoardLedSatus() { ID = ledname });
                    }
                }
            }
            catch (Exception er)
            {
                Log.Error(er);
            }
        }

        /// <summary>
        /// Every 500 ms it updates LEDs not named after a RUNState from system data (a value above
        /// 0 means on), picks the active LED with the highest Priority and drives the RGB lines
        /// from it.
        /// </summary>
        private void ThreadLedMonitor()
        {
            while (!_disposed)
            {
                Thread.Sleep(500);
                try
                {
                    List<string> runnames = new List<string>(Enum.GetNames(typeof(RUNState)));
                    foreach (var cfg in _ledCfgs)
                    {
                        if (runnames.FindIndex(a => a == cfg.Key) < 0)
                        {
                            DataStruct datastr = SysCtrl?.GetData(cfg.Key);
                            if (datastr != null)
                            {
                                SetLed(cfg.Key, datastr.Value > 0);
                            }
                        }
                    }

                    string tmpmode = "Standby";
                    int tmppriority = 0;
                    lock (_status.LedList)
                    {
                        foreach (var status in _status.LedList)
                        {
                            // The strict > starting from 0 means entries with Priority 0 or less
                            // are never chosen, and ties keep the earlier entry. With no winner,
                            // "Standby" is used if it is configured; otherwise the cycle is
                            // skipped.
                            if (tmppriority < _ledCfgs[status.ID].Priority)
                            {
                                tmppriority = _ledCfgs[status.ID].Priority;
                                tmpmode = status.ID;
                            }
                        }
                    }
                    if (!_ledCfgs.ContainsKey(tmpmode))
                    {
                        continue;
                    }
                    CMBoardLedCfg cfgset = _ledCfgs[tmpmode];
                    // RGB is parsed as hex, and any non-zero byte turns its channel fully on. For
                    // example, "00ff80" lights green and blue.
                    int color = Convert.ToInt32(cfgset.RGB, 16);
                    PinValue red = (color & 0xff0000) > 0;
                    PinValue green = (color & 0x00ff00) > 0;
                    PinValue blue = (color & 0x0000ff) > 0;
                    SetGPIO(led_red, red);
                    SetGPIO(led_green, green);
                    SetGPIO(led_blue, blue);
                    // Blink timing: on for BlinkMs, then off. The extra BlinkMs - 500 sleep plus
                    // the loop's 500 ms keeps the off time near BlinkMs. For example, 1000 ms
                    // gives 1000 ms on and 1000 ms off.
                    if (cfgset.IsBlink)
                    {
                        Thread.Sleep(cfgset.BlinkMs);
                        SetGPIO(led_red, false);
                        SetGPIO(led_green, false);
                        SetGPIO(led_blue, false);
                        if (cfgset.BlinkMs > 500)
                        {
                            Thread.Sleep(cfgset.BlinkMs - 500);
                        }
                    }
                }
                catch (Exception er)
                {
                    Log.Error(er);
                }
            }
        }

        /// <summary>
        /// Booleans become doubles (1 or 0). Min and Max are NaN and the state is always Valid.
        /// </summary>
        private DataStruct GetGPIOData(CMBoardGPIOStatus io)
        {

            DataStruct data = new DataStruct() { Name = io.Cfg.Name, Value = AConvert.ToDouble(io.ActValue), Set = AConvert.ToDouble(io.SetValue) };
            data.Max = data.Min = double.NaN;
            data.State = DataState.Valid;
            return data;
        }
        /// <summary>
        /// Polls non-output pins every KeyScanTime ms. ActValue is updated on every change, but
        /// only false-to-true transitions are reported, batched into one DataChanged call per scan.
        /// </summary>
        private void ThreadKeyMonitor()
        {
            while (!_disposed)
            {
                Thread.Sleep(_usrCfg.KeyScanTime);
                try
                {
                    List<DataStruct> changedata = new List<DataStruct>();
                    foreach (CMBoardGPIOStatus io in _status.GPIOList)
                    {
                        if (io.Cfg.PinMode != PinMode.Output)
                        {
                            bool val = GetGPIO(io.Cfg);
                            if (io.ActValue != (val ^ io.Cfg.IsReverse))
                            {
                                io.ActValue = val ^ io.Cfg.IsReverse;
                                if (io.ActValue)
                                {
                                    if (io.Cfg.Addr == 0)
                                    {
                                        Log.Info("---->用户按下了按钮:" + io.Cfg.Name);
                                    }
                                    else
                                    {
                                        Log.Info("---->用户触发了IO:" + io.Cfg.Name);
                                    }
                                    changedata.Add(GetGPIOData(io));
                                }
                            }
                        }
                    }
                    if (changedata.Count > 0)
                    {
                        if (DataChanged != null)
                        {
                            DataChanged(changedata);
                        }
                    }
                }
                catch (Exception er)
                {
                    Log.Error(er);
                }
            }

        }
        /// <summary>
        /// Every DataScanTime ms, each pin whose BindName is not a RUNState name follows that
        /// system value, with a value above 0 meaning logical on. PinMode is not checked here;
        /// RUNState bindings are left to SetRunState.
        /// </summary>
        private void ThreadGPIOMonitor()
        {
            while (!_disposed)
            {
                Thread.Sleep(_usrCfg.DataScanTime);
                try
                {
                    List<string> runnames = new List<string>(Enum.GetNames(typeof(RUNState)));
                    foreach (CMBoardGPIOStatus status in _status.GPIOList)
                    {
                        if (!string.IsNullOrWhiteSpace(status.Cfg.BindName) && runnames.FindIndex(a => a == status.Cfg.BindName) < 0)
                        {
                            DataStruct datastr = SysCtrl?.GetData(status.Cfg.BindName);
                            if (datastr != null)
                            {
                                SetGPIO(status.Cfg, (datastr.Value > 0) ^ status.Cfg.IsReverse);
                            }
                        }
                    }
                }
                catch (Exception er)
                {
                    Log.Error(er);
                }
            }
        }
        /// <summary>
        /// Only sets the flag that ends the three polling loops after their current sleep. Pins,
        /// expanders and the controller are not closed here.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}
