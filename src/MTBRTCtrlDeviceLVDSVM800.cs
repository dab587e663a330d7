/*
 * Exposes an LVDS module's ports through IMTBRTPortDevice by looking them up in the RT wrapper
 * manager. InitFromXML fills a port-key-to-RT-id dictionary from the SVB_Mapping section and
 * requests configuration for each RT id. After device detection, and only if the configuration is
 * unchanged, the RT objects are added to the wrapper manager. Each port method first tries the key
 * as an RT id and then falls back to the mapped id. Polling frequency is a single setting for the
 * whole manager.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
  internal class MTBRTCtrlDeviceLvdsVm800 : MTBRTCtrlLVDSDevice
                                          , IMTBRTPortDevice
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Maps SVB port keys to RT ids. Only InitFromXML fills it, and it clears the dictionary first.
    /// </summary>
    private readonly Dictionary<string, string> SvbKeyToRtIdMapping;

    public MTBRTCtrlDeviceLvdsVm800(MTBCtrlRoot root)
                                      : base(root)
    {
      SvbKeyToRtIdMapping = new Dictionary<string, string>();
      m_ApplicationVersion = 1;
      m_ApplicationName = "LSM800";
      m_ApplicationNameDefine = "LSM800 Module";
    }
    /// <summary>
    /// When the configuration has changed this is skipped, so no RT objects reach the wrapper
    /// manager and every port lookup finds nothing. The XML config is added before the objects are
    /// registered.
    /// </summary>
    public override void OnDeviceDetectionDoneEvent(object sender, System.EventArgs e)
    {
      if (!ConfigurationHasChanged)
      {
        AddRtIoObjectsConfigXML(RtObjectsNode);
        AddRtObjectsToRtWrapperManager();
      }
    }
    /// <summary>
    /// Empty override, so this device does no work when the hardware tree is prepared.
    /// </summary>
    public override void OnHardwareTreePrepareEvent(object sender, System.EventArgs e)
    {
    }
    protected override bool InitDeviceFromHardware()
    {
      bool result = base.InitDeviceFromHardware();
      // After a successful base init, the application name becomes the same text as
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
      // A null node leaves both the base state and the mapping untouched.
      if (node == null)
        return;
      if (log.IsDebugEnabled)
      {
        log.Debug("InitFromXML - MTBRTCtrlDeviceLVDSLSM800");
      }
      base.InitFromXML(node, toCompare);
      SvbKeyToRtIdMapping.Clear();
      // Requires an SVB_Mapping child, and each entry needs RtId and PortKey elements. A repeated
      // PortKey makes Dictionary.Add throw, after the earlier entries were already added and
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

    public MTBRTPortPollingFrequency GetPollingFrequency(string portKey)
    {
      // portKey is not used, because every port shares the manager's one polling frequency.
      return RTWrapperManager.PollingFrequency;
    }
    public object GetPortValue(string portKey)
    {
      object result = null;
      var port = RTWrapperManager.GetRtIoObject(portKey);
      if (port == null)
      {
        // A key that is neither an RT id nor in the mapping makes this indexer throw
        // KeyNotFoundException. The same holds in the other port methods that index the
        // dictionary.
        string rtId = SvbKeyToRtIdMapping[portKey];
          port = RTWrapperManager.GetRtIoObject(rtId);
      }
      // Reads Value from trigger, DAC, switch or ADC ports. Any other type, or a mapped id that
      // still finds nothing, gives null.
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
      // Like the other port methods, an SVB port key is mapped to its RT id.
      var port = RTWrapperManager.GetRtIoObject(portKey);
      minValue = null;
      maxValue = null;
      string rtId;
      // Using TryGetValue here means an unknown key gives false instead of throwing.
      if (port == null && SvbKeyToRtIdMapping.TryGetValue(portKey, out rtId))
      {
        port = RTWrapperManager.GetRtIoObject(rtId);
      }
      if (port == null)
      {
        return false;
      }

      // Only DAC and ADC ports carry a range. Triggers, switches and other types give false, with
      // both outputs left null.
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
      // This changes the frequency for every port of the device, and the method always reports
      // success.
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
      // Returns false only when the mapped id also finds no port.
      port.ThrowEventsDuringTriggeredExperiments = newValue;
      return true;
    }
  }
}
