/*
 * Specializes the Spectra DeepSee unit control so the motor move command is sent without reading
 * any reply from the device.
 */
using System;
using System.Windows.Forms;
using System.Globalization;

namespace ZENLELIO.MTB.MicControl
{
    public class SpectraDeepSeeUnitControl_InSight : SpectraDeepSeeUnitControl
    {
        public SpectraDeepSeeUnitControl_InSight(SpectraCommunication communication, String name)
            : base(communication, name)
        {
        }

        protected override bool SendMTRCommand(double position, out String answer)
        {
            // No reply is read, so answer is always empty here.
            answer = String.Empty;
            // Invariant culture with F2 gives, for example, position 1.5 as "CONT:MTRMOV 1.50" in
            // any locale.
            String command = String.Format(CultureInfo.InvariantCulture, "CONT:MTRMOV {0:F2}", position);
            return m_Communication.SendCommand(command);
        }
    }
}
