using TorteLin;
using Xunit;

namespace TorteLin.Tests
{
    public class PhaseCalibratorTests
    {
        [Theory]
        [InlineData(0.0, 7.5, true)]       // on the edge of target ± (range - margin)
        [InlineData(0.0, -7.6, false)]     // just outside
        [InlineData(178.0, -176.0, true)]  // 6° the short way across +180
        [InlineData(-178.0, 170.0, false)] // 12° the short way across -180
        public void PhaseIsStableOnlyWithinRangeLessMarginOfTarget(double target, double measured, bool stable)
        {
            PhaseCalibrator calibrator = new PhaseCalibrator();
            // A range of 8 with a margin of 0.5 gives a tolerance of 7.5°. Differences wrap, so
            // 178 against -176 is 6°.
            calibrator.SetTarget(target, 8.0, 0.5);

            Assert.Equal(stable, calibrator.IsStableAngular(measured));
        }
    }
}
