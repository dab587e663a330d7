/*
 * Defines two laser-module device types that keep all behavior of
 * MTBRTCtrlDeviceLVDSLaserModuleLSM and differ only in the application name and its define, which
 * each constructor sets.
 */
using System.Reflection;

using log4net;


namespace ZENLELIO.MTB.MicControl
{
  internal class MTBRTCtrlDeviceLVDSLaserModuleV : MTBRTCtrlDeviceLVDSLaserModuleLSM
  {
    public MTBRTCtrlDeviceLVDSLaserModuleV(MTBCtrlRoot root)
                                    : base(root)
    {
      // The same text goes into both name fields.
      m_ApplicationName = "LaserInterfaceV";
      m_ApplicationNameDefine = "LaserInterfaceV";
    }
  }

  internal class MTBRTCtrlDeviceLVDSLaserModuleRGB : MTBRTCtrlDeviceLVDSLaserModuleLSM
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public MTBRTCtrlDeviceLVDSLaserModuleRGB(MTBCtrlRoot root)
                                    : base(root)
    {
      m_ApplicationName = "LaserInterfaceRGB";
      m_ApplicationNameDefine = "LaserInterfaceRGB";
    }
  }
}
