namespace ZENLELIO.MTB.MicControl
{
    using System.Reflection;
    using log4net;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControlKernel;

    /// <summary>
    /// A shutter inside a laser module: the module's main shutter or the shutter of a laser.
    /// It drives the shutter under its unique name and keeps its setting, which follows each
    /// command and which the module's settings share.
    /// </summary>
    public class MTBRTCtrlInternalShutter : MTBCtrlComponent, IMTBInternalShutter
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly MTBRTShutterSetting m_Setting = new MTBRTShutterSetting();

        private ShutterStandIn m_Shutter;

        public MTBRTCtrlInternalShutter(MTBCtrlDevice device)
            : base(device)
        {
        }

        public bool IsOpen
        {
            get { return m_Shutter != null && m_Shutter.IsOpen; }
        }

        public bool IsClosed
        {
            get { return m_Shutter != null && !m_Shutter.IsOpen; }
        }

        /// <summary>
        /// The shutter's setting: the state it was last read in or sent to.
        /// </summary>
        public MTBRTShutterSetting CreateDefaultSetting()
        {
            return m_Setting;
        }

        public override bool InitFromHardware()
        {
            base.InitFromHardware();
            m_Shutter = ShutterStandIn.Get(UniqueName);
            m_Setting.IsOpen = m_Shutter.IsOpen;
            return true;
        }

        public bool Open(MTBCmdSetModes mode)
        {
            return Command(true);
        }

        public bool Close(MTBCmdSetModes mode)
        {
            return Command(false);
        }

        private bool Command(bool open)
        {
            if (m_Shutter == null)
            {
                log.Error("Shutter " + UniqueName + " is not initialized");
                return false;
            }
            if (open)
            {
                m_Shutter.Open();
            }
            else
            {
                m_Shutter.Close();
            }
            m_Setting.IsOpen = open;
            Device.UpdateComponentIsBusy(ID, BusyState.NotBusy);
            return true;
        }
    }
}
