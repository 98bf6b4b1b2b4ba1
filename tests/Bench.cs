/*
 * Builds a CMBoard wired to StandInGpioDriver and StandInPca95x4 in a temporary directory that
 * holds copies of the Config files, and serves as its ISysCtrl. Every DataChanged batch is queued
 * in Changes. Helpers read CM4 pins, expander output and configuration bits, and wait for
 * conditions. Passing an existing directory reuses its files, so a second Bench sees what a first
 * one saved. Only a Bench that created its directory deletes it on Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Device.Gpio;
using System.IO;
using System.Threading;
using Stubs;
using UniLib.DataDef;
using UniLib.Modules;

namespace CMBoardTests
{
    /// <summary>
    /// A CMBoard joined to the stand-ins as the example joins it, on a copy of the shipped configs.
    /// </summary>
    public sealed class Bench : ISysCtrl, IDisposable
    {
        public readonly StandInGpioDriver Driver = new StandInGpioDriver();
        public readonly GpioController Gpio;
        /// <summary>
        /// Assigned by CreateI2cDevice during Init, so it stays null until the board asks for the
        /// expander; a later request replaces it.
        /// </summary>
        public StandInPca95x4 Chip;
        public readonly ConcurrentDictionary<string, double> SysValues = new ConcurrentDictionary<string, double>();
        public readonly ConcurrentQueue<DataStruct> Changes = new ConcurrentQueue<DataStruct>();
        public readonly CMBoard Board;
        public readonly string Dir;
        public readonly bool Initialized;
        private readonly bool _ownsDir;

        public Bench(string dir = null)
        {
            _ownsDir = dir == null;
            Dir = dir ?? Directory.CreateTempSubdirectory("cmboard").FullName;
            if (_ownsDir)
            {
                foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Config")))
                {
                    File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
                }
            }
            Gpio = new GpioController(Driver);
            Board = new CMBoard() { GPIOCtrl = Gpio, CreateI2cDevice = s => Chip = new StandInPca95x4(s), SysCtrl = this };
            Board.DataChanged += datas => datas.ForEach(Changes.Enqueue);
            Initialized = Board.Init(SysCfg, Path.Combine(Dir, "CMBoardUsrCfg.xml"));
            Board.GetErrorCfgs();
        }
        public string SysCfg => Path.Combine(Dir, "CMBoardSysCfg.xml");

        public DataStruct GetData(string name)
        {
            return SysValues.TryGetValue(name, out double value) ? new DataStruct() { Name = name, Value = value } : null;
        }
        public bool Pin(int pin) => Gpio.Read(pin) == PinValue.High;
        /// <summary>
        /// Shifts, then masks: with OutputPort 0x01, bit 0 reads true and bit 1 reads false.
        /// </summary>
        public bool OutputBit(int bit) => (Chip.OutputPort >> bit & 1) == 1;
        /// <summary>
        /// In the configuration register a 1 bit marks a pin as an input.
        /// </summary>
        public bool IsInputBit(int bit) => (Chip.Configuration >> bit & 1) == 1;
        public string Rgb => Board.GetLedRGBA().Result;
        public MtdValue Mtd(string name, double value) => new MtdValue() { Name = name, Params = { new MtdParam() { Value = value } } };

        /// <summary>
        /// Checks the condition every 10 ms and returns true as soon as it holds. Returns false
        /// once the timeout (5 s by default) has passed with the condition still false.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(10);
            }
            return true;
        }
        public void Dispose()
        {
            Board.Dispose();
            if (_ownsDir) Directory.Delete(Dir, true);
        }
    }
}
