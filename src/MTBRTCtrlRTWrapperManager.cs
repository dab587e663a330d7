namespace ZENLELIO.MTB.MicControl
{
    using System.Collections.Generic;
    using System.Reflection;
    using log4net;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MTBRT.Kernel;

    /// <summary>
    /// Holds the RT-IO objects that the LVDS devices registered, by RT id, and the polling
    /// frequency shared by all ports. Components find their trigger lines, switches, DACs, ADCs
    /// and detector groups here.
    /// </summary>
    public class MTBRTCtrlRTWrapperManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly MTBRTCtrlRTWrapperManager s_Instance = new MTBRTCtrlRTWrapperManager();

        private readonly Dictionary<string, RtIoObject> m_Objects = new Dictionary<string, RtIoObject>();

        public static MTBRTCtrlRTWrapperManager Instance
        {
            get { return s_Instance; }
        }

        public MTBRTPortPollingFrequency PollingFrequency { get; set; }

        /// <summary>
        /// The RT-IO object with this RT id; null when none is registered.
        /// </summary>
        public RtIoObject GetRtIoObject(string rtId)
        {
            RtIoObject rtIoObject;
            return rtId != null && m_Objects.TryGetValue(rtId, out rtIoObject) ? rtIoObject : null;
        }

        /// <summary>
        /// Registers an RT-IO object; one registered before under the same id is replaced.
        /// </summary>
        public void Add(RtIoObject rtIoObject)
        {
            m_Objects[rtIoObject.ID] = rtIoObject;
        }

        public void Remove(string rtId)
        {
            m_Objects.Remove(rtId);
        }

        /// <summary>
        /// Wraps an RT object of the electronics by its kind (the element name of its
        /// configuration: RtIoTrigger, RtIoSwitch, RtIoDac, RtIoAdc, RtIoDetectorGroup); null for
        /// an unknown kind.
        /// </summary>
        public static RtIoObject Create(string kind, RtIoPort port)
        {
            switch (kind)
            {
                case "RtIoTrigger":
                    return new RtIoTrigger(port);
                case "RtIoSwitch":
                    return new RtIoSwitch(port);
                case "RtIoDac":
                    return new RtIoDac(port);
                case "RtIoAdc":
                    return new RtIoAdc(port);
                case "RtIoDetectorGroup":
                    return new RtIoDetectorGroup(port);
                default:
                    log.Error("Unknown RT-IO object kind " + kind + " of " + port.ID);
                    return null;
            }
        }

        /// <summary>
        /// An RT-IO object of the electronics.
        /// </summary>
        public abstract class RtIoObject
        {
            protected readonly RtIoPort m_Port;

            protected RtIoObject(RtIoPort port)
            {
                m_Port = port;
            }

            public string ID
            {
                get { return m_Port.ID; }
            }

            /// <summary>
            /// Whether value changes are reported while a triggered experiment runs.
            /// </summary>
            public bool ThrowEventsDuringTriggeredExperiments { get; set; }
        }

        /// <summary>
        /// A trigger line.
        /// </summary>
        public class RtIoTrigger : RtIoObject
        {
            public RtIoTrigger(RtIoPort port)
                : base(port)
            {
            }

            public bool Value
            {
                get { return m_Port.Value != 0; }
                set { m_Port.Value = value ? 1 : 0; }
            }
        }

        /// <summary>
        /// A digital output.
        /// </summary>
        public class RtIoSwitch : RtIoObject
        {
            public RtIoSwitch(RtIoPort port)
                : base(port)
            {
            }

            public bool Value
            {
                get { return m_Port.Value != 0; }
                set { m_Port.Value = value ? 1 : 0; }
            }
        }

        /// <summary>
        /// An analog output.
        /// </summary>
        public class RtIoDac : RtIoObject
        {
            public RtIoDac(RtIoPort port)
                : base(port)
            {
            }

            public double Value
            {
                get { return m_Port.Value; }
                set { m_Port.Value = value; }
            }

            public double MinValue
            {
                get { return m_Port.MinValue; }
            }

            public double MaxValue
            {
                get { return m_Port.MaxValue; }
            }
        }

        /// <summary>
        /// An analog input; read only.
        /// </summary>
        public class RtIoAdc : RtIoObject
        {
            public RtIoAdc(RtIoPort port)
                : base(port)
            {
            }

            public double Value
            {
                get { return m_Port.Value; }
            }

            public double MinValue
            {
                get { return m_Port.MinValue; }
            }

            public double MaxValue
            {
                get { return m_Port.MaxValue; }
            }
        }

        /// <summary>
        /// A group of detector channels of one kind.
        /// </summary>
        public class RtIoDetectorGroup : RtIoObject
        {
            public RtIoDetectorGroup(RtIoPort port)
                : base(port)
            {
            }

            public MTBRTDetectorGroupType DetectorType
            {
                get { return m_Port.DetectorType; }
            }
        }
    }
}
