namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A laser module of a laser scanning microscope, whose lasers are switched by CAN2.9 relais.
    /// </summary>
    public abstract class MTBRTCtrlLaserModuleLSM : MTBRTCtrlLaserModule
    {
        protected MTBRTCtrlLaserModuleLSM(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// The relais with this ID in any device of the configuration; null when there is none.
        /// </summary>
        protected MTBRTCtrlCan29StandAloneRelais GetCanOnOffSwitch(string canId)
        {
            return m_Device.Root.GetComponentFullConfig(canId) as MTBRTCtrlCan29StandAloneRelais;
        }
    }
}
