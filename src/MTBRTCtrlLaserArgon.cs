/*
 * Drives the argon line through three stand-alone CAN29 DACs for tube current, output power and
 * nominal power. InitFromXML builds the DAC ids from XML names plus this component's ID suffix.
 * FinishInitialization, which must run afterwards, resolves those ids on the argon remote device.
 * Until then, or when a component is missing or of another type, each reading returns -1 and each
 * setter returns false.
 */
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
  /// <summary>
  /// This class encapsulates the argon laser line of the laser module RGB.
  /// </summary>
  public class MTBRTCtrlLaserArgon : MTBRTCtrlLaserLSM, IMTBRTLaserArgon
  {
    /// <summary>
    /// XML names with this component's MTB id suffix appended, set by InitFromXML.
    /// </summary>
    private string powerDacId;
    private string amperageDacId;
    private string nominalPowerDacId;

    /// <summary>
    /// Resolved in FinishInitialization. Each is null when its component is absent or is not a
    /// stand-alone DAC.
    /// </summary>
    private MTBRTCtrlCan29StandAloneDAC amperageDac;
    private MTBRTCtrlCan29StandAloneDAC powerDac;
    private MTBRTCtrlCan29StandAloneDAC nominalPowerDac;

    /// <summary>
    ///   The constructor.
    /// </summary>
    /// <param name = "device">Reference to the CAN29 device (container).</param>
    public MTBRTCtrlLaserArgon(MTBCtrlDevice device) : base(device) { }


    /// <summary>
    /// Upper limit of the tube-current DAC in mA, or -1 when that DAC is missing.
    /// </summary>
    public int MaxCurrentMilliAmpere
    {
      get { 
        if (amperageDac != null) {
          return (int)amperageDac.GetMaxPosition("mA");
        }
        return -1; 
      }
    }

    public int MaxPowerMilliWatts
    {
      get
      {
        if (powerDac != null) {
          return (int)powerDac.GetMaxPosition("mW");
        }
        return -1; 
      }
    }

    [System.Obsolete]
    int IMTBRTLaserArgon.OptimalTubeCurrentMilliAmpere
    {
      // Reachable only through the interface, and it always throws.
      get { throw new System.NotSupportedException(); }
    }

    public int NominalPowerMilliWatts
    {
      get { 
        if (nominalPowerDac != null) {
          return (int)nominalPowerDac.GetPosition("mW");
        }
        return -1;
      }
    }

    public bool SetPowerMilliWatts(int power) {
      if (powerDac != null) {
        // Returns false without writing when the reading already equals the request. For example,
        // SetPowerMilliWatts(20) while 20 mW is read back returns false, so false does not by
        // itself mean a failed write.
        if (GetPowerMilliWatts() == power)
          return false;
        return powerDac.SetPosition(power, "mW", MTBCmdSetModes.Direct);
      }
      return false;
    }

    public int GetPowerMilliWatts() {
      if (powerDac != null) {
        return (int)powerDac.GetPosition("mW");
      }
      return -1;
    }

    public bool SetTubeCurrentMilliAmpere(int amperage) {
      if (amperageDac != null) {
        // Follows the same rule as power: a current equal to the reading returns false and is not
        // written.
        if (GetTubeCurrentMilliAmpere() == amperage)
          return false;
        return amperageDac.SetPosition(amperage, "mA", MTBCmdSetModes.Direct);
      }
      return false;
    }

    public int GetTubeCurrentMilliAmpere() {
      if (amperageDac != null) {
        return (int)amperageDac.GetPosition("mA");
      }
      return -1;
    }


    public override void InitFromXML(System.Xml.XmlNode node, MTBCtrlIdent toCompare)
    {
      base.InitFromXML(node, toCompare);
      powerDacId = MtbLsmTool.AppendMtbIdSuffix(node["PowerDacID"].InnerText, MtbLsmTool.GetMtbIdSuffix(ID));
      amperageDacId = MtbLsmTool.AppendMtbIdSuffix(node["AmperageDacID"].InnerText, MtbLsmTool.GetMtbIdSuffix(ID));
      nominalPowerDacId = MtbLsmTool.AppendMtbIdSuffix(node["NominalLaserPowerDAC"].InnerText, MtbLsmTool.GetMtbIdSuffix(ID));
    }

    public override bool FinishInitialization() {

      // The ids used below must already have been set by InitFromXML.
      IMTBDevice laserTube = Device.Root.GetDeviceFullConfig("LaserModuleRGB.DeviceArgonRemote");
      powerDac      = laserTube.GetComponent(powerDacId) as MTBRTCtrlCan29StandAloneDAC;
      amperageDac   = laserTube.GetComponent(amperageDacId)as MTBRTCtrlCan29StandAloneDAC;
      nominalPowerDac = laserTube.GetComponent(nominalPowerDacId)as MTBRTCtrlCan29StandAloneDAC;
      // The DACs are assigned before the base result is returned, so they stay set even if base
      // initialization fails.
      return base.FinishInitialization();
    }
  }
}
