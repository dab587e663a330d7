using System;
using System.Reflection;
using System.Runtime.Remoting;
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Remote switch for the argon laser with three positions: off, standby and on. Switching on
    /// reapplies the nominal power, and shutdown leaves the laser in standby rather than off.
    /// </summary>
    public class MTBRTCtrlLaserArgonRemoteOnOffSwitch : MTBRTCtrlCanOnOffSwitch
    {
        /// <summary>
        /// Standby position.
        /// </summary>
        protected int StandbyPosition = 2;

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBRTCtrlLaserArgonRemoteOnOffSwitch"/> class.
        /// </summary>
        public MTBRTCtrlLaserArgonRemoteOnOffSwitch()
        {
            // Positions 1 and 3 are the off and on positions of the remote switch changer, and
            // StandbyPosition (2) lies between them.
            OffPosition = 1;
            OnPosition = 3;
        }

        /// <summary>Switch the device on / off.</summary>
        /// <param name="onOff">(In) On / off mode.</param>
        /// <returns>true: Success, false: Error when switching.</returns>
        public override bool SetOnOff(MTBOnOff onOff)
        {
            // The power is resent even when switching on fails, and the result of the base call is
            // what gets returned.
            bool retVal = base.SetOnOff(onOff);

            if (onOff == MTBOnOff.On)
            {
                // Restore the last power. 
                MTBCtrlRoot root = IoSwitch.Device.Root;
                // Every argon laser component of every device under the root gets the power, not
                // only the one wired to this switch.
                for (Int32 iDeviceIndex = 0;
                    iDeviceIndex < root.GetDeviceCount();
                    iDeviceIndex++)
                {
                    IMTBDevice device = root.GetDevice(iDeviceIndex);

                    for (Int32 iComponentIndex = 0;
                         iComponentIndex < device.GetComponentCount();
                         iComponentIndex++)
                    {
                        IMTBRTLaserArgon laserargon = device.GetComponent(iComponentIndex) as IMTBRTLaserArgon;
                        if (laserargon != null)
                        {
                            // On telegram is not sent by argon wrapper -> send power once.
                            laserargon.SetPowerMilliWatts(laserargon.NominalPowerMilliWatts);
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Leaving this empty means that booting never switches the laser, and the only transition
        /// to standby is through ShutDown.
        /// </summary>
        protected override void OnBoot()
        {
            // Do NOT execute base.OnBoot. Because the power off must wait after macro is stopped. see ShutDown();
        }

        /// <summary>
        /// Tool must call ShutDown before the boot manager is shutting down.
        /// </summary>
        public void ShutDown()
        {
            // A laser that is off stays off; only a laser that is on is moved to standby.
            if (OnOff == MTBOnOff.On)
            {
                SetStandBy();
            }
        }

        private void SetStandBy()
        {
            if (m_IoSwitch != null)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("MTBRTCtrlLaserArgonRemoteOnOffSwitch( " + UniqueName + ").SetStandBy");
                }

                m_IoSwitch.SetPosition((short)StandbyPosition, MTBCmdSetModes.Default);

                // Records the time of the switch, just as a regular on/off change would.
                m_LastSetTime = DateTime.UtcNow;
            }
            else
            {
                log.Error("MTBRTCtrlLaserArgonRemoteOnOffSwitch( " + UniqueName + ").SetStandBy: m_IoSwitch is null!");
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
