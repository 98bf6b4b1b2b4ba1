/*
 * Tests the board's BCD switch reading and its stepping relay on the StandInPca95x4 expander.
 * SetSwitch sets the four switch inputs. CountPulses counts rising relay edges from a polling
 * thread while a call runs. Each expected count is therefore the number of steps from the switch
 * value to the target.
 */
using System;
using System.Threading;
using Xunit;

namespace CMBoardTests
{
    public class BcdTests
    {
        // BCDIn_0..BCDIn_3 are expander bits 4..7, active low.
        private static void SetSwitch(Bench bench, int value)
        {
            for (int i = 0; i < 4; i++)
            {
                // Active low: a 1 bit in the value pulls its input low, so for 9 (binary 1001)
                // bits 4 and 7 are low and bits 5 and 6 are high.
                bench.Chip.SetInput(4 + i, (value >> i & 1) == 0);
            }
        }
        // Counts the rising edges on Relay_2_Step (expander bit 1) while the step runs.
        private static int CountPulses(Bench bench, Action step)
        {
            int pulses = 0;
            bool done = false;
            Thread watch = new Thread(() =>
            {
                bool last = bench.OutputBit(1);
                while (!Volatile.Read(ref done))
                {
                    bool now = bench.OutputBit(1);
                    // The relay is sampled every 5 ms, so a pulse counts only if its high and low
                    // phases each span at least one sample.
                    if (now && !last) pulses++;
                    last = now;
                    Thread.Sleep(5);
                }
            });
            watch.Start();
            step();
            Volatile.Write(ref done, true);
            watch.Join();
            return pulses;
        }

        [Fact]
        public void GetBCDValueReadsTheFourBits()
        {
            using Bench bench = new Bench();
            SetSwitch(bench, 9);
            Assert.Equal(9, bench.Board.GetBCDValue());
        }

        [Fact]
        public void TargetOutsideTheRangeFailsWithoutAPulse()
        {
            using Bench bench = new Bench();
            SetSwitch(bench, 7);
            // Both 0 and a target above the range of 10 are expected to fail without moving the
            // relay.
            Assert.Equal(0, CountPulses(bench, () =>
            {
                Assert.False(bench.Board.SetBCD(0, 10));
                Assert.False(bench.Board.SetBCD(11, 10));
            }));
        }

        [Fact]
        public void SetBCDStepsUpwardWrappingByTheRange()
        {
            using Bench bench = new Bench();
            SetSwitch(bench, 7);
            bool result = false;
            // Stepping up from 7 and wrapping within 10 reaches 3 after 6 pulses (7 + 6 = 13,
            // which wraps to 3). The relay output must end low.
            Assert.Equal(6, CountPulses(bench, () => result = bench.Board.SetBCD(3, 10)));
            Assert.True(result);
            Assert.False(bench.OutputBit(1));
            Assert.Equal(0, bench.Board.GetData("Relay_2_Step").Value);
        }

        [Fact]
        public void SetMtdValueBCDTakesItsRangeFromTheMethodEntry()
        {
            using Bench bench = new Bench();
            SetSwitch(bench, 7);
            bool result = false;
            // Eight pulses from 7 to 5 (7 + 8 = 15, which wraps to 5) mean the method entry must
            // supply a range of 10.
            Assert.Equal(8, CountPulses(bench, () => result = bench.Board.SetMtdValue(bench.Mtd("BCD", 5))));
            Assert.True(result);
        }
    }
}
