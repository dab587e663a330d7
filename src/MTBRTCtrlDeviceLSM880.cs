/*
 * Represents the LSM 880/980 system as an LVDS container device. Version, BIOS, CPU and
 * serial-number queries go to its CAN29 device when one is attached, and to the base class
 * otherwise. InitDeviceFromHardware and FinishInitialization share the ConfigurationHasChanged
 * flag: a missing or changed CAN29 device marks the configuration changed, and that later removes
 * partial-init accessibility.
 */
namespace ZENLELIO.MTB.MicControl {

  using System.Reflection;
  using log4net;
  using System.Xml;
  using ZENLELIO.MTB.Api;
  using ZENLELIO.MTB.Simulation;

  public class MTBRTCtrlDeviceLSM880 : MTBRTCtrlLVDSContainerDevice
                                          , IMTBRTSystemIdentification {

    /// <summary>
    /// Created by CreateSimulationDevice and returned by SimulationDevice; it stays null until that
    /// call.
    /// </summary>
    private MTBRTSimBase m_SimulationDevice;

    public MTBRTCtrlDeviceLSM880(MTBCtrlRoot root)
      : base(root) {
      m_ApplicationName = "VM800";
      m_ApplicationNameDefine = "VM800";
    }

    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Scans the root controller's devices in index order and reads a string descriptor from the
    /// first CAN29 device with the safety-control unique name. It returns null when no such device
    /// is present.
    /// </summary>
    public string SystemSerialNumber {
      get {
        var rootCtrl = GetRootCtrl();
        for (int i = 0; i < rootCtrl.GetDeviceCount(); i++) {
          var device = rootCtrl.GetDevice(i) as MTBCtrlCan29Device;
          if (device?.UniqueName == "LSM880.DeviceSafetyControl710") {
            return (string)device.ReadDescriptorCmd(true, 1, 129, typeof(string));
          }
        }
        return null;
      }
    }

    /// <summary>
    /// Derived from the Name prefix. A name that starts with "LSM980" gives "LSM 980", and any
    /// other name gives "LSM 880".
    /// </summary>
    public string SystemName {
      get {
        if (Name.StartsWith("LSM980")) {
          return "LSM 980";
        }
        return "LSM 880";
      }
    }

    /// <summary>
    /// The CAN29 device is read only if it has not already flagged a change, and its flag is then
    /// copied up. Having no CAN29 device counts as a change, so the method returns true only for an
    /// unchanged configuration.
    /// </summary>
    protected override bool InitDeviceFromHardware() {
      if (Can29Device != null) {
        if (!Can29Device.ConfigurationHasChanged) {
          Can29Device.InitFromHardware();
        }
        if (Can29Device.ConfigurationHasChanged) {
          ConfigurationHasChanged = true;
        }
      } else {
        ConfigurationHasChanged = true;
      }
      return !ConfigurationHasChanged;
    }

    public override bool FinishInitialization() {
      if (ConfigurationHasChanged) {
        // This is done before base.FinishInitialization, so the base already sees the PartInit bit
        // cleared.
        m_Accessibility &= ~MTBAccessibility.PartInit;
      }
      if (!base.FinishInitialization())
        return false;
      return true;
    }

    public override string GetGeneralInfoXML() {
      // A null serial number is formatted as an empty string, which gives
      // InstrumentSerialNumber=''.
      return string.Format("<GeneralInfo InstrumentSerialNumber='{0}' InstrumentName='{1}'/>", SystemSerialNumber, SystemName);
    }

    protected override void CreateSimulationDevice(XmlNode node) {
      // The node is not read, and each call replaces the simulation device with a new one.
      m_SimulationDevice = new MTBRTSimBase();
    }

    /// <summary>
    /// Returns the device for simulation. 
    /// </summary>
    public override IMTBSimDevice SimulationDevice {
      get { return m_SimulationDevice; }
    }

    /// <summary>
    /// This override and the Get overrides after it return the CAN29 device's answer whenever that
    /// device exists.
    /// </summary>
    public override string GetApplicationName() {
      if (Can29Device != null)
        return Can29Device.GetApplicationName();
      else
        return base.GetApplicationName();
    }
    public override string GetApplicationVersion() {
      if (Can29Device != null)
        return Can29Device.GetApplicationVersion();
      else
        return base.GetApplicationVersion();
    }
    public override string GetApplicationDate() {
      if (Can29Device != null)
        return Can29Device.GetApplicationDate();
      else
        return base.GetApplicationDate();
    }
    public override string GetBIOSName() {
      if (Can29Device != null)
        return Can29Device.GetBIOSName();
      else
        return base.GetBIOSName();
    }
    public override string GetBIOSVersion() {
      if (Can29Device != null)
        return Can29Device.GetBIOSVersion();
      else
        return base.GetBIOSVersion();
    }
    public override string GetBIOSDate() {
      if (Can29Device != null)
        return Can29Device.GetBIOSDate();
      else
        return base.GetBIOSDate();
    }
    public override string GetCPUType(bool subBus) {
      if (Can29Device != null)
        return Can29Device.GetCPUType(subBus);
      else
        return base.GetCPUType(subBus);
    }
    public override string GetSerialNumber() {
      if (Can29Device != null)
        return Can29Device.GetSerialNumber();
      else
        return base.GetSerialNumber();
    }

/// <summary>
/// Frees all allocated memory blocks.
/// </summary>
/// <param name="disposing">
/// If true, all managed as well as unmanaged memory gets freed.
///    If false, only unmanaged memory gets freed.
/// </param>
    protected override void Dispose(bool disposing) {
      // The empty catch keeps a logging failure from skipping base.Dispose in the finally block.
      try {
        if (log.IsDebugEnabled) {
          log.Debug("Dispose - MTBRTCtrlDeviceLSM880");
        }
      } catch { } finally {
        base.Dispose(disposing);
      }
    }
  }
}
