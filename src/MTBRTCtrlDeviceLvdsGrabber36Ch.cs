/*
 * Exposes a 36-channel grabber's ports through IMTBRTPortDevice, backed by the RT wrapper manager.
 * InitFromXML reads SVB_Mapping into a dictionary from port key to RT id and requests each RT id's
 * configuration. The detection-done handler then registers the RT objects, but only for an
 * unchanged configuration. Port reads and writes try the key directly as an RT id before using the
 * mapping. GetValueRange accepts only a direct RT id.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
  internal class MTBRTCtrlDeviceLvdsGrabber36Ch : MTBRTCtrlLVDSDevice
                                                , IMTBRTPortDevice
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Filled only by InitFromXML, which clears it before adding the entries.
    /// </summary>
    private readonly Dictionary<string, string> SvbKeyToRtIdMapping;

    public MTBRTCtrlDeviceLvdsGrabber36Ch(MTBCtrlRoot root)
                                       : base(root)
    {
      SvbKeyToRtIdMapping = new Dictionary<string, string>();
      m_ApplicationVersion = 1;
      m_ApplicationName = "LSM800";
      m_ApplicationNameDefine = "LSM800 Module";
    }
    
    public override void OnDeviceDetectionDoneEvent(object sender, System.EventArgs e)
    {
      // With a changed configuration nothing is registered, and later lookups return no port.
      if (!ConfigurationHasChanged)
      {
        AddRtIoObjectsConfigXML(RtObjectsNode);
        AddRtObjectsToRtWrapperManager();
      }
    }
    
    /// <summary>
    /// Empty override, so no work is done on this event.
    /// </summary>
    public override void OnHardwareTreePrepareEvent(object sender, System.EventArgs e)
    {
    }
    
    protected override bool InitDeviceFromHardware()
    {
      bool result = base.InitDeviceFromHardware();
      // After a successful base init, the application name is set to the same text as
      // m_ApplicationNameDefine.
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
      // A null node returns before the base init, leaving the mapping as it was.
      if (node == null)
        return;
      if (log.IsDebugEnabled)
      {
        log.Debug("InitFromXML - MTBRTCtrlDeviceLVDSLSM800");
      }
      base.InitFromXML(node, toCompare);
      SvbKeyToRtIdMapping.Clear();
      // SVB_Mapping must exist, and each child needs RtId and PortKey elements. A duplicate
      // PortKey throws from Dictionary.Add after the earlier entries were already stored and
      // requested.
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

    /// <summary>
    /// Gets the current value of the polling frequency.
    /// </summary>
    /// <param name="portKey">The MTB identifier of the port.</param>
    /// <returns>The polling frequency enum.</returns>
    public MTBRTPortPollingFrequency GetPollingFrequency(string portKey)
    {
      // The port key is ignored, and the value is shared by all ports of this device.
      return RTWrapperManager.PollingFrequency;
    }

    public object GetPortValue(string portKey)
    {
      object result = null;
      var port = RTWrapperManager.GetRtIoObject(portKey);
      if (port == null)
      {
        // An unmapped key that is also not an RT id throws KeyNotFoundException here. The same
        // applies in the other methods that index the mapping.
        string rtId = SvbKeyToRtIdMapping[portKey];
        port = RTWrapperManager.GetRtIoObject(rtId);
      }
      // Trigger, DAC, switch and ADC ports return their Value, and other types return null.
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
      // There is no mapping fallback here, so an SVB port key that is not itself an RT id gives
      // false.
      var port = RTWrapperManager.GetRtIoObject(portKey);
      minValue = null;
      maxValue = null;
      if (port == null)
      {
        return false;
      }

      // A range exists only for DAC and ADC ports. Any other type gives false with null outputs.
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
      // Applies to all ports at once and never reports failure.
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
        // Boolean conversion is used for triggers and switches (e.g. 0 gives false) and double
        // conversion for DACs. ADC and unknown port types are left unwritten and give false.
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
