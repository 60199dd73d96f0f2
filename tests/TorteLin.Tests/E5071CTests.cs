/*
 * Checks E5071C end to end against a simulated analyzer at a fixed GPIB resource: scanning and
 * connecting, sweep setup, the frequency list, marker-averaged phase and stop handling. xUnit
 * builds a new class instance per test, so each test starts with the pause event set (running) and
 * the stop event clear.
 */
using System.Linq;
using System.Threading;
using TorteLin;
using Xunit;

namespace TorteLin.Tests
{
    // E5071C over VisaConnection and the VISA stand-in (stubs/visa32) with its simulated analyzer
    public class E5071CTests
    {
        private const string Resource = "GPIB0::17::INSTR";

        private readonly ManualResetEvent pauseEvent = new ManualResetEvent(true);
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private readonly E5071C analyzer;

        public E5071CTests()
        {
            this.analyzer = new E5071C(this.pauseEvent, this.stopEvent);
        }

        [Fact]
        public void ScannedInstrumentConnectsAndAnUnknownResourceDoesNot()
        {
            Assert.Contains(Resource, this.analyzer.ScanVisaResources());
            Assert.True(this.analyzer.Connect(Resource, 1000, false));
            Assert.False(this.analyzer.Connect("GPIB0::99::INSTR", 1000, false));
        }

        [Fact]
        public void FrequencyListFollowsTheSweepSetAndTheAnalyzerReportsARefusedSweep()
        {
            Assert.True(this.analyzer.Connect(Resource, 1000, false));
            // A one-point sweep is refused, while 50 points over the same span is accepted.
            Assert.False(this.analyzer.SetAnalyzer(3.004e9, 3.396e9, 1, 3));
            Assert.True(this.analyzer.SetAnalyzer(3.004e9, 3.396e9, 50, 3));

            double[] frequencies = this.analyzer.GetFrequencyList();

            Assert.Equal(50, frequencies.Length);
            // Endpoints match the requested span. With 50 points the step is (3.396e9 - 3.004e9) /
            // 49 = 8e6 Hz.
            Assert.Equal(3.004e9, frequencies.First());
            Assert.Equal(3.396e9, frequencies.Last());
            // The precision argument 3 compares to three decimal places.
            Assert.Equal(3e9, this.analyzer.GetFrequencyList(true).First(), 3);
        }

        [Fact]
        public void MarkerAverageAtAFrequencyMatchesThatPointOfTheTrace()
        {
            Assert.True(this.analyzer.Connect(Resource, 1000, false));
            this.analyzer.SetAnalyzer(3.004e9, 3.396e9, 50, 3);
            double[] frequencies = this.analyzer.GetFrequencyList();
            this.analyzer.SetSParameters("S31");

            double[] trace = this.analyzer.MeasurePhase(50, 3);
            // frequencies[17] = 3.004e9 + 17 * 8e6 = 3.14e9, so the marker reading should equal
            // trace point 17 to nine decimal places.
            double average = this.analyzer.MeasurePhaseAverage("S31", frequencies[17], 3);

            Assert.Equal(50, trace.Length);
            Assert.Equal(trace[17], average, 9);
            // A different S-parameter at the same frequency must give a different value.
            Assert.NotEqual(trace[17], this.analyzer.MeasurePhaseAverage("S21", frequencies[17], 3), 3);
        }

        [Fact]
        public void MarkerAverageIsZeroOnceStopped()
        {
            Assert.True(this.analyzer.Connect(Resource, 1000, false));
            this.analyzer.SetAnalyzer(3.004e9, 3.396e9, 50, 3);
            // With stop set, WaitWhilePaused makes every Send return false, and the average comes
            // back as 0.
            this.stopEvent.Set();

            Assert.Equal(0, this.analyzer.MeasurePhaseAverage("S21", 3.1e9, 3));
        }
    }
}
