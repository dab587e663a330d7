/*
 * Sets up a Quasar meta detector from hardware and calibration files. It reads the HV overload
 * state, takes the detector group type and HV gain DAC from the RT wrapper manager, and builds a
 * fresh calibration object. The calibration is loaded or created for this device's ID. The FCS and
 * photon-counting voltages come from it only when it is calibrated, while its data is sent
 * whenever it hands it out. Each child detector is then initialized and given the parent's digital
 * gain factors. Calibrated channels also get their null offsets and gain corrections, and every
 * child is reset to fixed digital gain and offset settings.
 */
using System.Reflection;

using log4net;

using ZENLELIO.MTB.Api;

using ZENLELIO.MTB.MicControl.Calibration;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlMetaDetectorQuasar : MTBRTCtrlDetectorMeta, IMTBRTMetaDetectorQuasar
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MTBRTCtrlMetaDetectorQuasar(MTBCtrlDevice device)
            : base(device)
        {
        }

        public override bool InitFromHardware()
        {
            // get the hv overload bit from hardware to know the state
            // do not send the current hv potentials because maybe they are not up to date on the hardware
            this.InitHVOverloadFromHardware();

            // A null lookup result leaves m_DetectorGroupType as it was. A non-null object of
            // another type makes the cast throw.
            var rtdetGroup = (MTBRTCtrlRTWrapperManager.RtIoDetectorGroup)MTBRTCtrlRTWrapperManager.Instance.GetRtIoObject(this.m_RtDetectorGroupId);

            if (rtdetGroup != null)
            {
                this.m_DetectorGroupType = rtdetGroup.DetectorType;
            }
            m_HVGainDac = (MTBRTCtrlRTWrapperManager.RtIoDac)MTBRTCtrlRTWrapperManager.Instance.GetRtIoObject(this.m_RtHvGainDacRtId);

            // Without the DAC the detector is marked as having no HV and an error is logged, but
            // initialization carries on.
            if (m_HVGainDac == null)
            {
                this.m_HasHV = false;
                log.Error("MTBRTCtrlDetectorMeta::InitFromHardware(): m_HVGainDac is NULL!");
            }
            else
            {
                this.m_HasHV = true;
            }

            // Each call replaces the path and the calibration object, so nothing from an earlier
            // load carries over.
            m_CalibrationFilePath = "";
            m_CalibrationData = new MTBRTDetectorMetaQuasarCalibration();

            if (MTBRTCalibrationHelper.FindCalibrationFilesDirectory(this, out m_CalibrationFilePath))
            {
                if (m_CalibrationData.LoadOrCreateCalibration(m_CalibrationFilePath, this.ID))
                {
                    // Voltages are only taken from a valid calibration; otherwise the current
                    // field values stay.
                    if (m_CalibrationData.IsCalibrated())
                    {
                        
                        this.m_FcsVoltage = m_CalibrationData.FcsVoltage;
                        this.m_PhotonCountingVoltage = m_CalibrationData.PhotonCountingVoltage;
                    }
                    MTBRTCalibration calibrationData;

                    // Sending depends only on GetCalibration succeeding, not on the IsCalibrated
                    // check above.
                    if (m_CalibrationData.GetCalibration(out calibrationData))
                    {
                        this.SendCalibrationToHardware(calibrationData);
                    }
                }
                else
                {
                    log.Error("MTBRTCtrlDetectorMeta::InitFromHardware(): Can't load calibration data from file!");
                }
            }

            //
            // Initial configure all child objects
            //
            foreach (MTBRTCtrlDetector childDetector in m_ChildDetectors)
            {
                childDetector.InitFromHardware();

                // Assigned after the child's own initialization, so these parent factors are the
                // values left in place.
                childDetector.m_LambdaModeDigitalGainFactor = this.GetLambdaModeDigitalGainFactor();
                childDetector.m_ChannelModeDigitalGainFactor = this.GetChannelModeDigitalGainFactor();

                if (this.IsCalibrated())
                {
                    // Offsets and gain corrections are looked up by each child's input channel
                    // number.
                    childDetector.NullOffset = this.m_CalibrationData.GetNullOffset(childDetector.GetInputChannelNo());
                    childDetector.GainCorrection = this.m_CalibrationData.GetGainCorrection(childDetector.GetInputChannelNo());
                }

                // Every child ends with a digital gain of 1.0 and the same offset settings,
                // whatever calibration was applied.
                childDetector.SetDigitalGainFromGui(1.0);
                childDetector.SetDigitalOffsetFromGui(0.0, 0.0, 1.0, 8.0);
            }
            // Returns true even when the HV DAC is missing or the calibration could not be loaded.
            return true;
        }
    }
}
