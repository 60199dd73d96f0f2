/*
 * Checks whether a measured phase angle lies within a tolerance of a target angle. Angles are
 * treated as circular, so values on either side of ±180° compare correctly. SetTarget sets the
 * target, range and margin that IsStableAngular later reads.
 */
using BKA.Common.Logger;
using System;


namespace TorteLin
{
    public class PhaseCalibrator
    {
        private const double EPS = 1e-9;

        short[] phaseCorrectionTable = new short[50];
        public double TargetRange = 8.0;
        public double TargetPoint = 0.0;

        private double SafeMargin = 0.5;

        public PhaseCalibrator()
        {

        }
       

        public void SetTarget(double targetPoint, double targetRange, double margin)
        {
            this.TargetPoint = targetPoint;
            this.TargetRange = targetRange;
            this.SafeMargin = margin;

            double Min = TargetPoint - targetRange;
            double Max = TargetPoint + targetRange;

            Logger.Instance.Info($"Target ={TargetPoint}, Range = {Min} ~ {Max}, Margin={SafeMargin}");
        }


        // -180~180° 正規化
        private static double NormalizeAngleToMinus180To180(double angle)
        {
            // C# % keeps the sign of the dividend, so one correction is enough: 350 becomes -10
            // and -190 becomes 170.
            angle %= 360.0;
            if (angle <= -180.0) angle += 360.0;
            else if (angle > 180.0) angle -= 360.0;
            return angle;
        }

        // 순수각도 안정 체크 (안전마진 적용)
        public bool IsStableAngular(double measuredValue)
        {
            // -180 ~ +180 정규화 후 차이 계산
            double diff = NormalizeAngleToMinus180To180(measuredValue - TargetPoint);

            // 안전 허용범위 계산
            double allowed = TargetRange - SafeMargin;

            // EPS로 float 오차 흡수
            bool stable = Math.Abs(diff) <= allowed + EPS;

            // Example: target 179, range 8 and margin 0.5 give an allowed deviation of 7.5. A
            // measured -179 yields diff 2 and passes, while a measured 170 yields -9 and is logged
            // as a failure.
            if (!stable)
            {
                Logger.Instance.Info($"FAIL angular check: measured={measuredValue}, target={TargetPoint}, diff={diff}, allowed={allowed}");
            }

            return stable;
        }
    }
}
