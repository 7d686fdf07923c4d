/*
 * Runs the example program's Main with arguments "1" and "1" while capturing console output, then
 * checks the exit code and two lines of the balance report.
 */
using System;
using System.IO;
using Xunit;

namespace DalneLio.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void SimulationExample_PrintsTheBalanceReport()
        {
            // The previous writer is kept so the finally block restores it even if Main throws;
            // otherwise later tests would write into this StringWriter.
            var old = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            int code;
            try { code = DalneLio.Examples.Program.Main(new[] { "1", "1" }); }
            finally { Console.SetOut(old); }
            Assert.Equal(0, code);
            Assert.Contains("===== DalneLio バランスシミュレーション =====", text.ToString());
            Assert.Contains("AI: P0=Hard / P1=Hard  組み合わせごと 1 戦  合計 16 戦", text.ToString());
        }
    }
}
