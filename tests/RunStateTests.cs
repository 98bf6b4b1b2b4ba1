/*
 * Exercises the board's run-state outputs through a Bench fixture: each test sets a run state or a
 * system value, then checks the RGB LED string or an output pin level. LED changes, pulse endings
 * and system-value effects are polled with Bench.WaitFor, while pin levels set by SetRunState are
 * read at once.
 */
using UniLib.DataDef;
using Xunit;

namespace CMBoardTests
{
    public class RunStateTests
    {
        [Fact]
        public void LedShowsTheStateColourAndBlinksForError()
        {
            using Bench bench = new Bench();
            bench.Board.SetRunState(RUNState.Ready);
            Assert.True(Bench.WaitFor(() => bench.Rgb == "00ff00ff"));
            bench.Board.SetRunState(RUNState.Error);
            Assert.True(Bench.WaitFor(() => bench.Rgb == "ff0000ff"));
            // Blinking is shown by the LED reaching the error value and then also this dark value.
            Assert.True(Bench.WaitFor(() => bench.Rgb == "000000ff"));
            bench.Board.SetRunState(RUNState.Standby);
            Assert.True(Bench.WaitFor(() => bench.Rgb == "0000ffff"));
        }

        [Fact]
        public void OutputBoundToAStateFollowsIt()
        {
            using Bench bench = new Bench();
            bench.Board.SetRunState(RUNState.Run);
            Assert.False(bench.Pin(22));   // Run_Out active, IsReverse
            bench.Board.SetRunState(RUNState.Ready);
            // Leaving Run releases the inverted output, so the pin reads high.
            Assert.True(bench.Pin(22));
        }

        [Fact]
        public void PulseOutputFiresOnceOnAChangeIntoItsState()
        {
            using Bench bench = new Bench();
            bench.Board.SetRunState(RUNState.PreRun);
            Assert.True(bench.Pin(23));
            // The pulse ends by itself, so the test polls until the pin drops.
            Assert.True(Bench.WaitFor(() => !bench.Pin(23)));
            // Setting the same state again is not a change, so no second pulse fires.
            bench.Board.SetRunState(RUNState.PreRun);
            Assert.False(bench.Pin(23));
            bench.Board.SetRunState(RUNState.Ready);
            // Passing through Ready makes PreRun a fresh change, so the pulse fires again.
            bench.Board.SetRunState(RUNState.PreRun);
            Assert.True(bench.Pin(23));
        }

        [Fact]
        public void OutputFollowsItsSystemValue()
        {
            using Bench bench = new Bench();
            bench.SysValues["FanOn"] = 1;
            // System-value changes are not applied at once, hence the polling.
            Assert.True(Bench.WaitFor(() => bench.Pin(24)));
            bench.SysValues["FanOn"] = 0;
            Assert.True(Bench.WaitFor(() => !bench.Pin(24)));
        }

        [Fact]
        public void OvenOpenLedOutranksTheStateWhileItsValueIsAboveZero()
        {
            using Bench bench = new Bench();
            bench.Board.SetRunState(RUNState.Ready);
            bench.SysValues["OvenOpen"] = 1;
            // While OvenOpen is above zero its colour replaces the Ready colour, and it returns
            // once the value is zero.
            Assert.True(Bench.WaitFor(() => bench.Rgb == "ff00ffff"));
            bench.SysValues["OvenOpen"] = 0;
            Assert.True(Bench.WaitFor(() => bench.Rgb == "00ff00ff"));
        }
    }
}
