using System;

namespace CPF
{
    /// <summary>
    /// Platform velocity PID on the bellows motor: one step per SBE41 sample, with a filtered
    /// derivative, set point weighting and anti-windup, using the PlatVel constants of configFile.
    /// </summary>
    class BuoyancyControl
    {
        // PID values returned to the caller for the engineering log
        public struct PIDLogValues
        {
            public double setPoint, PV, y1, y2, I, v, u, uCPS;
        }

        private static PIDLogValues pid;
        private static bool firstStep = true;

        public static void resetPVPID()
        {
            pid = new PIDLogValues();
            firstStep = true;
        }

        public static PIDLogValues PIDPlatformVelocity(double setPoint, double PV)
        {
            double h = configFile.hPlatVel;
            double K = configFile.KPlatVel;
            double P, D;

            pid.setPoint = setPoint;
            pid.PV = PV;
            pid.y2 = pid.y1;
            // The first step after a reset takes the measurement as the filtered value.
            if (firstStep)
                pid.y1 = PV;
            else
                pid.y1 = pid.y1 + h / (configFile.TfPlatVel + h) * (PV - pid.y1);
            firstStep = false;

            P = K * (configFile.BPlatVel * setPoint - pid.y1);
            D = -K * configFile.TdPlatVel * (pid.y1 - pid.y2) / h;
            pid.v = P + pid.I + D;
            pid.u = Math.Min(Math.Max(pid.v, configFile.uLowPlatVel), configFile.uHighPlatVel);
            pid.I = pid.I + K * h / configFile.TiPlatVel * (setPoint - pid.y1) + h / configFile.TtPlatVel * (pid.u - pid.v);
            pid.uCPS = pid.u * configFile.COUNTSperREV;

            if (pid.uCPS > 0)
                Elmo.extendBellows((int)pid.uCPS);
            else if (pid.uCPS < 0)
                Elmo.retractBellows((int)pid.uCPS);
            else
                Elmo.stopMotor();

            return pid;
        }
    }
}
