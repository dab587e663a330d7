/*
 * Specializes the Spectra DeepSee unit control so the motor move command waits for the device's
 * reply and passes it back to the caller.
 */
using System;
using System.Windows.Forms;
using System.Globalization;

namespace ZENLELIO.MTB.MicControl
{
    public class SpectraDeepSeeUnitControl_MaiTai : SpectraDeepSeeUnitControl
    {
        // CONSTRUCTOR -------------------------------------------------------

        #region public constructors

        public SpectraDeepSeeUnitControl_MaiTai(SpectraCommunication communication, String name)
            : base(communication, name)
        {
        }

        #endregion public constructors
        // OVERRIDES ------------------------------------------------------

        #region protected methods

        protected override bool SendMTRCommand(double position, out String answer)
        {
            // Invariant culture and F2 give, for example, position 3 as "CONT:MTRMOV 3.00"
            // whatever the locale.
            String command = String.Format(CultureInfo.InvariantCulture, "CONT:MTRMOV {0:F2}", position);
            // Both the result and answer come from the communication call.
            return m_Communication.SendCommandAndWaitForAnswer(command, out answer);
        }

        #endregion protected methods
    }
}
