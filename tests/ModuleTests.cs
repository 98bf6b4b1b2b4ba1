/*
 * Tests CMBoard's lifecycle through Bench: pin defaults and the error list after Init, saving the
 * pin list and reading it back, the errors Run raises, and diagnose reports stopping on request.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UniLib.Common;
using UniLib.DataDef;
using UniLib.Modules;
using Xunit;

namespace CMBoardTests
{
    public class ModuleTests
    {
        [Fact]
        public void InitOpensPinsAtTheirDefaultsAndDescribesTheModule()
        {
            using Bench bench = new Bench();
            Assert.True(bench.Initialized);
            Assert.True(bench.Pin(22));            // Run_Out: inactive, IsReverse
            Assert.False(bench.Pin(24));           // Fan
            Assert.True(bench.OutputBit(0));       // Relay_1: inactive, IsReverse
            Assert.False(bench.OutputBit(1));      // Relay_2_Step
            Assert.Equal(0xFC, bench.Chip.Configuration);  // bits 2..7 are inputs
            List<ErrorCfg> errors = bench.Board.GetErrorCfgs();
            foreach (uint id in new uint[] { 100, 101, 102, 110 })
            {
                // Each of the health errors 100 to 102, plus error 110, must be listed under
                // module 150.
                Assert.Contains(errors, e => e.ModuleId == 150 && e.ErrorId == id);
            }
            Assert.StartsWith("CMBoard_V", bench.Board.GetVersion());
        }

        [Fact]
        public void SavedPinListIsInTheFileAndReadBackByANewInit()
        {
            using Bench bench = new Bench();
            List<CMBoardGPIOCfg> pins = bench.Board.cfg().Select(s => s.Cfg).ToList();
            // Removing one pin and editing another means the re-read count and comment prove the
            // saved file was loaded.
            pins.RemoveAt(pins.Count - 1);
            pins[0].Comment = "edited";
            Assert.True(bench.Board.SaveCMBoardSysCfg(pins));
            Assert.Contains("edited", File.ReadAllText(bench.SysCfg));

            using Bench again = new Bench(bench.Dir);
            List<CMBoardGPIOStatus> read = again.Board.cfg();
            Assert.Equal(pins.Count, read.Count);
            Assert.Equal("edited", read[0].Cfg.Comment);
        }

        [Fact]
        public void RunRaisesTheRtcErrorHereAndNoHealthError()
        {
            using Bench bench = new Bench();
            bench.Board.Run();
            // ErrorHandler is process-wide, so errors raised here stay set for later tests in the
            // same process.
            Assert.True(Bench.WaitFor(() => ErrorHandler.GetInstance().IsError(150, 110)));
            foreach (uint id in new uint[] { 100, 101, 102 })
            {
                // The health errors stay clear while readings are under their limits or NaN.
                Assert.False(ErrorHandler.GetInstance().IsError(150, id));
            }
            Assert.NotNull(bench.Board.SN);
        }

        [Fact]
        public void DiagnoseReportsUntilStopped()
        {
            using Bench bench = new Bench();
            List<DiagnosticsInfo> reports = new List<DiagnosticsInfo>();
            // The list is filled under a lock because the callback runs on the diagnose task, not
            // the test thread.
            Assert.True(bench.Board.BeginDiagnose(info => { lock (reports) reports.Add(info); }).Success);
            Assert.True(Bench.WaitFor(() => reports.Count >= 2));
            Assert.True(bench.Board.StopDiagnose().Success);
            int count = reports.Count;
            DiagnosticsInfo last = reports[count - 1];
            // Assert.Same requires GetDiagnosticsInfo to return the very object last passed to the
            // callback, not a copy.
            Assert.Same(last, bench.Board.GetDiagnosticsInfo());
            Assert.Equal("主控板", last.Name);
            Assert.InRange(last.MemoryUsage, 0.0, 100.0);
            Assert.InRange(last.DiskUsage, 0.0, 100.0);
            // 1.5 s is longer than the 1 s scan, so a report arriving after StopDiagnose would
            // change the count.
            Thread.Sleep(1500);
            Assert.Equal(count, reports.Count);
        }
    }
}
