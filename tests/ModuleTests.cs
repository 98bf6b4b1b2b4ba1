using System.Collections.Generic;
using System.Linq;
using UniLib.DataDef;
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
                Assert.Contains(errors, e => e.ModuleId == 150 && e.ErrorId == id);
            }
            Assert.Equal("主控板", bench.Board.GetName());
            Assert.StartsWith("CMBoard_V", bench.Board.GetVersion());
            Assert.Equal(10, bench.Board.GetMtdItems().Single(m => m.Name == "BCD").Params[0].MaxValue);
        }
    }
}
