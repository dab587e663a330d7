using System.Xml;
using ZENLELIO.MTB.Api;
using log4net;
using System;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Implementation of the HeNe Laser.
    /// </summary>
    public class MTBRTCtrlLaserHeNeLmV : MTBRTCtrlLaserLSM, IMTBRTLaserHeNeLmV
    {
        /// <summary>
        /// Identifiers read from the configuration XML; InitFromHardware resolves them into the
        /// switch objects below.
        /// </summary>
        private string pulsedModeSwitch20MhzId;
        private string pulsedModeSwitch50MhzId;
        private string pulsedModeSwitch80MhzId;
        private string powerModeSwitchId;
        private MTBRTCtrlRTWrapperManager.RtIoSwitch pulsedModeSwitch20Mhz;
        private MTBRTCtrlRTWrapperManager.RtIoSwitch pulsedModeSwitch50Mhz;
        private MTBRTCtrlRTWrapperManager.RtIoSwitch pulsedModeSwitch80Mhz;
        private MTBRTCtrlRTWrapperManager.RtIoSwitch powerModeSwitch;

        public MTBRTCtrlLaserHeNeLmV(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Initialize the unit with the xml configuration file.
        /// </summary>
        /// <param name="node">(in) Xml node with init for this unit.</param>
        /// <param name="toCompare">(in) The current ident object of the component.</param>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            // Any missing element raises a NullReferenceException here, since the node indexer
            // returns null.
            pulsedModeSwitch20MhzId = node["PulsedSwitch1"].InnerXml;
            pulsedModeSwitch50MhzId = node["PulsedSwitch2"].InnerXml;
            pulsedModeSwitch80MhzId = node["PulsedSwitch3"].InnerXml;

            powerModeSwitchId = node["PowerSwitch"].InnerXml;
        }

        /// <summary>
        /// Initializes the component at microscope start.
        /// Searches for IO devices and links the needed objects.
        /// </summary>
        /// <returns><b>true</b>	Hardware found and initialized.
        /// <b>false</b>	Error during IO search or overwritten by derived classes.</returns>
        public override bool InitFromHardware()
        {
            // Set after a failed lookup, so every later call returns false (or None) until the
            // configuration is loaded again.
            if (ConfigurationHasChanged)
            {
                // Initial load was not possible.
                return false;
            }

            if (!base.InitFromHardware())
            {
                return false;
            }

            pulsedModeSwitch20Mhz = (MTBRTCtrlRTWrapperManager.RtIoSwitch)MTBRTCtrlRTWrapperManager.Instance.GetRtIoObject(pulsedModeSwitch20MhzId);
            pulsedModeSwitch50Mhz = (MTBRTCtrlRTWrapperManager.RtIoSwitch)MTBRTCtrlRTWrapperManager.Instance.GetRtIoObject(pulsedModeSwitch50MhzId);
            pulsedModeSwitch80Mhz = (MTBRTCtrlRTWrapperManager.RtIoSwitch)MTBRTCtrlRTWrapperManager.Instance.GetRtIoObject(pulsedModeSwitch80MhzId);

            powerModeSwitch = (MTBRTCtrlRTWrapperManager.RtIoSwitch)MTBRTCtrlRTWrapperManager.Instance.GetRtIoObject(powerModeSwitchId);

            // All four switches must resolve; a single missing one disables the whole component.
            if (pulsedModeSwitch20Mhz == null
                || pulsedModeSwitch50Mhz == null
                || pulsedModeSwitch80Mhz == null || powerModeSwitch == null)
            {
                // Invalidate the initial from file attribut, for calling it again on the next start.
                ConfigurationHasChanged = true;
                return false;
            }

            return true;
        }

        #region IMTBRTLaserHeNeLmV Members

        /// <summary>
        /// Gets the power switch attenuation.
        /// </summary>
        public double GetPowerSwitchAttenuation()
        {
            // A constant; it does not depend on the state or presence of the power switch.
            return 4;
        }

        /// <summary>
        /// Increase or decrease the power by adding or removing filters.
        /// </summary>
        /// <param name="value">If set to <c>true</c> [value].</param>
        public bool SetPowerSwitch(bool value)
        {
            // Returns false without touching hardware when the switch was never resolved.
            if (ConfigurationHasChanged || powerModeSwitch == null)
            {
                return false;
            }

            powerModeSwitch.Value = value;

            return true;
        }

        /// <summary>
        /// Status of the power switch.
        /// </summary>
        public bool GetPowerSwitch()
        {
            // False here can mean either that the switch is off or that it is unavailable.
            if (ConfigurationHasChanged || powerModeSwitch == null)
            {
                return false;
            }

            return powerModeSwitch.Value;
        }

        /// <summary>
        /// Set the operation mode.
        /// </summary>
        public bool SetOperationMode(MTBRTLaserHeNeLmVOperationMode mode)
        {
            if (ConfigurationHasChanged || pulsedModeSwitch20Mhz == null ||
                pulsedModeSwitch50Mhz == null ||
                pulsedModeSwitch80Mhz == null)
            {
                return false;
            }

            // Continuous wave is encoded as all three pulse switches set, and each pulsed mode as
            // exactly one set. For example, 50 MHz gives false, true, false.
            switch (mode)
            {
                case MTBRTLaserHeNeLmVOperationMode.ContinuousWave:
                    // The switches are written one after another, so mixed combinations can
                    // briefly exist between these writes.
                    pulsedModeSwitch20Mhz.Value = true;
                    pulsedModeSwitch50Mhz.Value = true;
                    pulsedModeSwitch80Mhz.Value = true;
                    break;
                case MTBRTLaserHeNeLmVOperationMode.PulsedMode20MHz:
                    pulsedModeSwitch20Mhz.Value = true;
                    pulsedModeSwitch50Mhz.Value = false;
                    pulsedModeSwitch80Mhz.Value = false;
                    break;
                case MTBRTLaserHeNeLmVOperationMode.PulsedMode50MHz:
                    pulsedModeSwitch20Mhz.Value = false;
                    pulsedModeSwitch50Mhz.Value = true;
                    pulsedModeSwitch80Mhz.Value = false;
                    break;
                case MTBRTLaserHeNeLmVOperationMode.PulsedMode80MHz:
                    pulsedModeSwitch20Mhz.Value = false;
                    pulsedModeSwitch50Mhz.Value = false;
                    pulsedModeSwitch80Mhz.Value = true;
                    break;
                // None and any undefined value throw instead of returning false, unlike the
                // unavailable-switch case.
                default:
                    throw new ArgumentOutOfRangeException("mode");
            }

            return true;
        }

        /// <summary>
        /// Get the operation mode.
        /// </summary>
        /// <returns>If the switches form no known combination, None is returned.</returns>
        public MTBRTLaserHeNeLmVOperationMode GetOperationMode()
        {
            if (ConfigurationHasChanged || pulsedModeSwitch20Mhz == null ||
                pulsedModeSwitch50Mhz == null ||
                pulsedModeSwitch80Mhz == null)
            {
                return MTBRTLaserHeNeLmVOperationMode.None;
            }

            // Decodes the same bit patterns that SetOperationMode writes. Any other combination,
            // such as all off or two set, falls through to None.
            if (pulsedModeSwitch20Mhz.Value && pulsedModeSwitch50Mhz.Value && pulsedModeSwitch80Mhz.Value)
                return MTBRTLaserHeNeLmVOperationMode.ContinuousWave;
            if (pulsedModeSwitch20Mhz.Value && !pulsedModeSwitch50Mhz.Value && !pulsedModeSwitch80Mhz.Value)
                return MTBRTLaserHeNeLmVOperationMode.PulsedMode20MHz;
            if (!pulsedModeSwitch20Mhz.Value && pulsedModeSwitch50Mhz.Value && !pulsedModeSwitch80Mhz.Value)
                return MTBRTLaserHeNeLmVOperationMode.PulsedMode50MHz;
            if (!pulsedModeSwitch20Mhz.Value && !pulsedModeSwitch50Mhz.Value && pulsedModeSwitch80Mhz.Value)
                return MTBRTLaserHeNeLmVOperationMode.PulsedMode80MHz;

            return MTBRTLaserHeNeLmVOperationMode.None;
        }
        #endregion
    }
}
