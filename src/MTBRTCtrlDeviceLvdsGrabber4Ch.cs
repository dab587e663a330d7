/*
 * Exposes a 4-channel grabber's ports through IMTBRTPortDevice using the RT wrapper manager. The
 * XML configuration maps SVB port keys to RT ids and queues a configuration request per RT id.
 * Device detection registers the RT objects unless the configuration has changed. Getters and
 * setters resolve a key as an RT id first and then through the mapping, except GetValueRange,
 * which uses the RT id only. Polling frequency is held once by the manager.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
  internal class MTBRTCtrlDeviceLvdsGrabber4Ch : MTBRTCtrlLVDSDevice
                                               , IMTBRTPortDevice
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Port key to RT id. InitFromXML clears it and then fills it.
    /// </summary>
    private readonly Dictionary<string, string> SvbKeyToRtIdMapping;

    public MTBRTCtrlDeviceLvdsGrabber4Ch(MTBCtrlRoot root)
                                      : base(root)
    {
      SvbKeyToRtIdMapping = new Dictionary<string, string>();
      m_ApplicationVersion = 1;
      m_ApplicationName = "LSM800";
      m_ApplicationNameDefine = "LSM800 Module";
    }    
    public override void OnDeviceDetectionDoneEvent(object sender, System.EventArgs e)
    {
      // A changed configuration skips registration, so port lookups later return nothing.
      if (!ConfigurationHasChanged)
      {
        AddRtIoObjectsConfigXML(RtObjectsNode);
        AddRtObjectsToRtWrapperManager();
      }
    }    
    /// <summary>
    /// Empty override, so nothing happens on this event.
    /// </summary>
    public override void OnHardwareTreePrepareEvent(object sender, System.EventArgs e)
    {
    }    
    protected override bool InitDeviceFromHardware()
    {
      bool result = base.InitDeviceFromHardware();
      // On success the name is set to the same text as m_ApplicationNameDefine.
      if (result == true)
      {
        m_ApplicationVersion = 1;
        m_ApplicationName = "LSM800 Module";
      }
      return result;
    }
    public override void Init()
    {
      if (log.IsDebugEnabled)
      {
        log.Debug("Init - MTBRTCtrlDeviceLVDSLSM800");
      }
      base.Init();
    }
    public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
    {
      // Returns before base.InitFromXML, so a null node changes nothing.
      if (node == null)
        return;
      if (log.IsDebugEnabled)
      {
        log.Debug("InitFromXML - MTBRTCtrlDeviceLVDSLSM800");
      }
      base.InitFromXML(node, toCompare);
      SvbKeyToRtIdMapping.Clear();
      // Needs an SVB_Mapping child whose entries each hold RtId and PortKey. A repeated PortKey
      // throws in Dictionary.Add, and entries added before it stay.
      foreach (XmlNode mapping in node["SVB_Mapping"].ChildNodes)
      {
        if (mapping != null)
        {
          string rtId = mapping["RtId"].InnerXml;
          SvbKeyToRtIdMapping.Add(mapping["PortKey"].InnerXml, rtId);
          AddRtIoObjectConfigRequest(rtId);
        }
      }
    }    
    protected override void Dispose(bool disposing)
    {
      try
      {
        if (log.IsDebugEnabled)
        {
          log.Debug("Dispose - MTBRTCtrlDeviceLSM800");
        }
      }
      catch { }
      finally
      {
        base.Dispose(disposing);
      }
    }

    public MTBRTPortPollingFrequency GetPollingFrequency(string portKey)
    {
      // Ignores portKey, because one frequency covers every port.
      return RTWrapperManager.PollingFrequency;
    }

    public object GetPortValue(string portKey)
    {
      object result = null;
      var port = RTWrapperManager.GetRtIoObject(portKey);
      if (port == null)
      {
        // Throws KeyNotFoundException when the key is neither an RT id nor mapped, as in the other
        // indexer lookups.
        string rtId = SvbKeyToRtIdMapping[portKey];
        port = RTWrapperManager.GetRtIoObject(rtId);
      }
      // Only trigger, DAC, switch and ADC ports yield a value, and anything else yields null.
      if (port != null)
      {
        if (port is MTBRTCtrlRTWrapperManager.RtIoTrigger)
        {
          result = ((MTBRTCtrlRTWrapperManager.RtIoTrigger)port).Value;
        }
        else if (port is MTBRTCtrlRTWrapperManager.RtIoDac)
        {
          result = ((MTBRTCtrlRTWrapperManager.RtIoDac)port).Value;
        }
        else if (port is MTBRTCtrlRTWrapperManager.RtIoSwitch)
        {
          result = ((MTBRTCtrlRTWrapperManager.RtIoSwitch)port).Value;
        }
        else if (port is MTBRTCtrlRTWrapperManager.RtIoAdc)
        {
          result = ((MTBRTCtrlRTWrapperManager.RtIoAdc)port).Value;
        }
      }
      return result;
    }

    public bool GetValueRange(string portKey, out object minValue, out object maxValue)
    {
      // Only the direct RT id lookup is done here, so an SVB port key that is not itself an RT id
      // returns false.
      var port = RTWrapperManager.GetRtIoObject(portKey);
      minValue = null;
      maxValue = null;
      if (port == null)
      {
        return false;
      }

      // Only DAC and ADC ports have a range, and other types return false with null outputs.
      if (port is MTBRTCtrlRTWrapperManager.RtIoDac)
      {
        MTBRTCtrlRTWrapperManager.RtIoDac dacPort = port as MTBRTCtrlRTWrapperManager.RtIoDac;
        minValue = dacPort.MinValue;
        maxValue = dacPort.MaxValue;
      }
      else if (port is MTBRTCtrlRTWrapperManager.RtIoAdc)
      {
        MTBRTCtrlRTWrapperManager.RtIoAdc adcPort = port as MTBRTCtrlRTWrapperManager.RtIoAdc;
        minValue = adcPort.MinValue;
        maxValue = adcPort.MaxValue;
      }
      else
      {
        return false;
      }
      return true;
    }

    public bool GetThrowEventsDuringTriggeredExperiments(string portKey)
    {
      var port = RTWrapperManager.GetRtIoObject(portKey);
      if (port == null)
      {
        string rtId = SvbKeyToRtIdMapping[portKey];
        port = RTWrapperManager.GetRtIoObject(rtId);
      }
      if (port == null)
      {
        return false;
      }
      return port.ThrowEventsDuringTriggeredExperiments;
    }

    public bool SetPollingFrequency(string portKey, MTBRTPortPollingFrequency newValue)
    {
      // Sets the frequency for all ports and always returns true.
      RTWrapperManager.PollingFrequency = newValue;
      return true;
    }

    public bool SetPortValue(string portKey, object newValue)
    {
      var port = RTWrapperManager.GetRtIoObject(portKey);
      if (port == null)
      {
        string rtId = SvbKeyToRtIdMapping[portKey];
        port = RTWrapperManager.GetRtIoObject(rtId);
      }
      if (port != null)
      {
        if (port is MTBRTCtrlRTWrapperManager.RtIoTrigger)
        {
          ((MTBRTCtrlRTWrapperManager.RtIoTrigger)port).Value = System.Convert.ToBoolean(newValue);
          return true;
        }
        else if (port is MTBRTCtrlRTWrapperManager.RtIoSwitch)
        {
          ((MTBRTCtrlRTWrapperManager.RtIoSwitch)port).Value = System.Convert.ToBoolean(newValue);
          return true;
        }
        else if (port is MTBRTCtrlRTWrapperManager.RtIoDac)
        {
          ((MTBRTCtrlRTWrapperManager.RtIoDac)port).Value = System.Convert.ToDouble(newValue);
          return true;
        }
      }
      return false;
    }

    public bool SetThrowEventsDuringTriggeredExperiments(string portKey, bool newValue)
    {
      var port = RTWrapperManager.GetRtIoObject(portKey);
      if (port == null)
      {
        string rtId = SvbKeyToRtIdMapping[portKey];      
        port = RTWrapperManager.GetRtIoObject(rtId);
      }
      if (port == null)
      {
        return false;
      }
      // Reached only when a port was found, either directly or through the mapping.
      port.ThrowEventsDuringTriggeredExperiments = newValue;
      return true;
    }
  }
}
