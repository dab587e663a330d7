namespace ZENLELIO.MTB.MicControl
{
    using System.Collections.Generic;
    using System.Linq;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// A servo whose controller holds a calibration curve (e.g. nm to steps): the curve sent to it
    /// gives the position in the curve's input unit.
    /// </summary>
    public class MTBRTCtrlStandAloneCalibratedServoLSM : MTBRTCtrlStandAloneServoLSM
    {
        private MTBRTCalibrationListSimpleInOut m_CalibrationDatas;

        public MTBRTCtrlStandAloneCalibratedServoLSM(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Sends the curve to the servo controller.
        /// </summary>
        protected void SetCalibrationDatas(MTBRTCalibrationListSimpleInOut calibrationDatas)
        {
            m_CalibrationDatas = calibrationDatas;
            if (m_Motor != null)
            {
                m_Motor.CalibrationTable = calibrationDatas.CalibrationDataList
                    .Select(v => new KeyValuePair<double, double>(v.Input, v.Output)).ToList();
            }
        }

        /// <summary>
        /// In the unit of the curve sent to the controller, the position comes from the curve.
        /// </summary>
        public override double GetPosition(string unit)
        {
            if (m_CalibrationDatas != null && unit == m_CalibrationDatas.InputUnit)
            {
                return m_CalibrationDatas.GetInputFromOutput(Position);
            }
            return base.GetPosition(unit);
        }
    }
}
