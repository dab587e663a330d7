namespace ZENLELIO.MTB.MicControl
{
    using System.Linq;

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
            MTBCtrlRoot root = m_Device.Root;
            return Enumerable.Range(0, root.GetDeviceCountFullConfig())
                             .Select(root.GetDeviceFullConfig)
                             .SelectMany(d => Enumerable.Range(0, d.GetComponentCountFullConfig()).Select(d.GetComponentFullConfig))
                             .OfType<MTBRTCtrlCan29StandAloneRelais>()
                             .FirstOrDefault(r => r.ID == canId);
        }
    }
}
