/*
 * Tests CMBoard's method calls and pin handling through Bench: named outputs, pulse outputs, an
 * input pin driven as an output, LED names, the pin listing, SetGPIOTask and input change reports.
 * Pins commented IsReverse are active low, so an active output reads as a low bit and an input
 * held low reads as active.
 */
using System.Device.Gpio;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UniLib.DataDef;
using UniLib.Modules;
using Xunit;

namespace CMBoardTests
{
    public class CommandTests
    {
        [Fact]
        public void SetMtdValueDrivesAnOutputAndReportsIt()
        {
            using Bench bench = new Bench();
            Assert.True(bench.Board.SetMtdValue(bench.Mtd("Relay_1", 1)));
            Assert.False(bench.OutputBit(0));   // active, IsReverse
            // The report arrives through DataChanged, possibly after SetMtdValue returns, so the
            // test waits for it.
            Assert.True(Bench.WaitFor(() => bench.Changes.Any(d => d.Name == "Relay_1" && d.Value == 1)));
            Assert.Equal(1, bench.Board.GetData("Relay_1").Value);
            Assert.Null(bench.Board.GetData("NoSuchPin"));
        }

        [Fact]
        public void PulseOutputReturnsToItsDefault()
        {
            using Bench bench = new Bench();
            Assert.True(bench.Board.SetMtdValue(bench.Mtd("PreRun_Pulse", 1)));
            // Pin 23 is high right after the call and is expected to drop back with no further
            // call.
            Assert.True(bench.Pin(23));
            Assert.True(Bench.WaitFor(() => !bench.Pin(23)));
        }

        [Fact]
        public void OptOutNameDrivesTheInputPinAndLeavesItAnInput()
        {
            using Bench bench = new Bench();
            Assert.True(bench.Board.SetMtdValue(bench.Mtd("Remote_Start_Out", 1)));
            // The test expects bit 2 to be switched to an output and driven low (active), then
            // returned to an input with its output bit high.
            Assert.False(bench.IsInputBit(2));
            Assert.False(bench.OutputBit(2));   // active, IsReverse
            Assert.True(Bench.WaitFor(() => bench.IsInputBit(2) && bench.OutputBit(2)));
        }

        [Fact]
        public void LedByNameNeedsAParameterAndUnknownNamesFail()
        {
            using Bench bench = new Bench();
            // A call with no parameter fails even for a known name.
            Assert.False(bench.Board.SetMtdValue(new MtdValue() { Name = "Error" }));
            Assert.False(bench.Board.SetMtdValue(bench.Mtd("NoSuchName", 1)));
            Assert.True(bench.Board.SetMtdValue(bench.Mtd("Error", 1)));
            Assert.True(Bench.WaitFor(() => bench.Rgb == "ff0000ff"));
        }

        [Fact]
        public void CfgListsEveryPinWithItsLiveLevel()
        {
            using Bench bench = new Bench();
            bench.Chip.SetInput(4, false);      // BCDIn_0 active, IsReverse
            bench.Board.SetMtdValue(bench.Mtd("Relay_1", 1));
            var pins = bench.Board.cfg();
            // The count comes from the copied config file and includes both CM4 and expander pins.
            Assert.Equal(12, pins.Count);
            // ActValue is the logical level, so an IsReverse input held low reads true.
            Assert.True(pins.Single(p => p.Cfg.Name == "BCDIn_0").ActValue);
            Assert.True(pins.Single(p => p.Cfg.Name == "Relay_1").ActValue);
            Assert.False(pins.Single(p => p.Cfg.Name == "Run_Out").ActValue);
        }

        [Fact]
        public async Task SetGPIOTaskSetsTheLogicalLevel()
        {
            using Bench bench = new Bench();
            CMBoardGPIOCfg relay = bench.Board.cfg().Single(p => p.Cfg.Name == "Relay_1").Cfg;
            // SetGPIOTask takes the logical level: High on an IsReverse pin writes a low bit.
            await bench.Board.SetGPIOTask(relay, PinValue.High);
            Assert.False(bench.OutputBit(0));
            await bench.Board.SetGPIOTask(relay, PinValue.Low);
            Assert.True(bench.OutputBit(0));
        }

        [Fact]
        public void InputGoingActiveIsReportedOnce()
        {
            using Bench bench = new Bench();
            bench.Driver.SetInput(17, true);    // Key_Start
            bench.Chip.SetInput(2, false);      // Remote_Start, IsReverse
            Assert.True(Bench.WaitFor(() => bench.Changes.Any(d => d.Name == "Key_Start" && d.Value == 1)
                && bench.Changes.Any(d => d.Name == "Remote_Start" && d.Value == 1)));
            bench.Driver.SetInput(17, false);
            bench.Chip.SetInput(2, true);
            // Gives the board half a second to report the return to inactive; the test expects
            // only the one going-active report per input.
            Thread.Sleep(500);
            Assert.Single(bench.Changes, d => d.Name == "Key_Start");
            Assert.Single(bench.Changes, d => d.Name == "Remote_Start");
        }
    }
}
