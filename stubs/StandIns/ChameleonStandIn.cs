// Stand-in for a Coherent Chameleon laser controller on a string port: it keeps its state and
// answers the commands of the controller from it. Tuning ("VW=") takes TuningTime and then
// reports the new wavelength; the laser switched on ("L=1") emits and mode-locks after
// ModeLockTime; the shutter opens ("S=1") only while mode locked; a key switch turned off
// (KeyOff) or a fault (Fault) stops the laser. Set commands answer an empty line, unknown
// commands an error.
namespace ZENLELIO.MTB.StandIns
{
    using System;
    using System.Globalization;

    public class ChameleonStandIn : StringDeviceStandIn
    {
        private DateTime m_TunedAt = DateTime.MinValue;

        private string m_TargetWavelength;

        private DateTime m_ModeLockedAt = DateTime.MaxValue;

        public ChameleonStandIn()
        {
            TuningTime = 300;
            ModeLockTime = 200;
            OutputPower = 1500.0;
            m_Values["SV"] = "8.1.2";
            m_Values["SN"] = "CH-0001";
            m_Values["HH"] = "120";
            m_Values["TMIN"] = "680";
            m_Values["TMAX"] = "1080";
            m_Values["VW"] = "800";
            m_Values["TS"] = "0";
            m_Values["L"] = "0";
            m_Values["S"] = "0";
            m_Values["GDD"] = "0";
            m_Values["GDDMIN"] = "0";
            m_Values["GDDMAX"] = "10000";
            m_Values["PHLDC"] = "1";
            m_Values["PHLDP"] = "1";
        }

        /// <summary>
        /// How long (ms) tuning to a new wavelength takes.
        /// </summary>
        public int TuningTime { get; set; }

        /// <summary>
        /// How long (ms) the laser emits after switching on before it is mode locked.
        /// </summary>
        public int ModeLockTime { get; set; }

        /// <summary>
        /// The output power (mW) while mode locked.
        /// </summary>
        public double OutputPower { get; set; }

        /// <summary>
        /// True while the key switch is turned off.
        /// </summary>
        public bool KeyOff { get; set; }

        /// <summary>
        /// The fault report ("code&amp;text"); null when the system is OK.
        /// </summary>
        public string Fault { get; set; }

        /// <summary>
        /// Switches the laser on (mode locked at once) before a test starts the controller.
        /// </summary>
        public void SwitchOn()
        {
            lock (m_Lock)
            {
                m_Values["L"] = "1";
                m_ModeLockedAt = DateTime.Now;
            }
        }

        private bool IsOn
        {
            get { return m_Values["L"] == "1" && !KeyOff && Fault == null; }
        }

        private bool IsModeLocked
        {
            get { return IsOn && DateTime.Now >= m_ModeLockedAt; }
        }

        protected override string Answer(string command)
        {
            Update();
            int equals = command.IndexOf('=');
            if (equals > 0)
            {
                Set(command.Substring(0, equals), command.Substring(equals + 1));
                Update();
                return string.Empty;
            }

            switch (command)
            {
                case "?K":
                    return KeyOff ? "1" : "0";
                case "?L":
                    return Fault != null ? "2" : IsOn ? "1" : "0";
                case "?MDLK":
                    return IsModeLocked ? "1" : IsOn ? "2" : "0";
                case "?F":
                    return Fault ?? "System OK";
                case "?UF":
                    return (IsModeLocked ? OutputPower : 0.0).ToString("F1", CultureInfo.InvariantCulture);
            }
            string answer = command.StartsWith("?") ? base.Answer(command) : null;
            return answer ?? "Error: unknown command " + command;
        }

        private void Set(string name, string value)
        {
            switch (name)
            {
                case "VW":
                    m_TargetWavelength = value;
                    m_TunedAt = DateTime.Now.AddMilliseconds(TuningTime);
                    m_Values["TS"] = "1";
                    // The pump peak hold is released while tuning.
                    m_Values["PHLDP"] = "0";
                    break;
                case "L":
                    if (value == "1" && m_Values["L"] != "1")
                    {
                        m_ModeLockedAt = DateTime.Now.AddMilliseconds(ModeLockTime);
                    }
                    m_Values["L"] = value;
                    break;
                case "S":
                    m_Values["S"] = value == "1" && IsModeLocked ? "1" : "0";
                    break;
                case "GDD":
                    m_Values["GDD"] = int.Parse(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                    break;
                default:
                    m_Values[name] = value;
                    break;
            }
        }

        /// <summary>
        /// Ends a tuning whose time is up; a key switch turned off or a fault stops the laser.
        /// </summary>
        private void Update()
        {
            if (m_Values["TS"] == "1" && DateTime.Now >= m_TunedAt)
            {
                m_Values["VW"] = m_TargetWavelength;
                m_Values["TS"] = "0";
            }
            if (!IsOn)
            {
                m_Values["L"] = "0";
                m_ModeLockedAt = DateTime.MaxValue;
            }
        }
    }
}
