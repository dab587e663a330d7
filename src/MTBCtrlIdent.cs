namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Xml;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Identity of every device and component: ID, name and unique name from the configuration,
    /// its accessibility, and whether its configuration differs from the previous one.
    /// </summary>
    public abstract class MTBCtrlIdent : IDisposable
    {
        protected string m_ID = string.Empty;

        protected string m_Name = string.Empty;

        protected MTBAccessibility m_Accessibility = MTBAccessibility.None;

        public string ID
        {
            get { return m_ID; }
        }

        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// The ID, prefixed with the ID of the device that holds this one ("LSM880.DeviceSafetyControl710").
        /// </summary>
        public string UniqueName { get; internal set; }

        public MTBAccessibility Accessibility
        {
            get { return m_Accessibility; }
        }

        /// <summary>
        /// True when the configuration differs from the previous one, or the hardware does not fit it.
        /// </summary>
        public bool ConfigurationHasChanged { get; set; }

        /// <summary>
        /// Reads the attributes ID and Name. A previous configuration of another class, ID or name
        /// marks the configuration as changed.
        /// </summary>
        public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
            {
                return;
            }

            XmlAttribute id = node.Attributes["ID"];
            if (id == null || id.Value.Length == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                                       MTBExceptionCode.Conf_Errorconfigfile, null, node.OuterXml);
            }
            m_ID = id.Value;
            m_Name = node.Attributes["Name"] != null ? node.Attributes["Name"].Value : m_ID;
            if (UniqueName == null)
            {
                UniqueName = m_ID;
            }

            if (toCompare != null &&
                (toCompare.GetType() != GetType() || toCompare.ID != ID || toCompare.Name != Name))
            {
                ConfigurationHasChanged = true;
            }
        }

        public virtual void Init()
        {
        }

        public virtual bool InitFromHardware()
        {
            return true;
        }

        public virtual bool FinishInitialization()
        {
            return true;
        }

        public virtual void Uninitialize()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
