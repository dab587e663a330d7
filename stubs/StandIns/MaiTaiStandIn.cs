// Stand-in for a Spectra MaiTai laser controller with its DeepSee unit on a string port: it keeps
// its state and answers the controller's commands from it. It sleeps until woken by "ON", then
// warms up over WarmupTime; "ON" when warmed up starts emission, which pulses after PulseTime;
// "OFF" puts it back to sleep. "WAV n" tunes over TuningTime, the reading moving towards the
// target; "CONT:MTRMOV x" moves the DeepSee motor over MotorTime, or is refused with "Soft
// limited at" past the motor's limits. A fault code (Fault) or the key lock (KeyLocked) stops the
// emission; the shutter is open only while emitting. Set commands give no answer but the motor
// move, which answers an empty line; unknown queries give none.
namespace ZENLELIO.MTB.StandIns
{
    using System;
    using System.Globalization;

    public class MaiTaiStandIn : StringDeviceStandIn
    {
        private DateTime m_WarmupStart = DateTime.MaxValue;

        private DateTime m_EmissionStart = DateTime.MaxValue;

        private double m_Wavelength = 920;

        private double m_TuneFrom;

        private double m_TuneTo;

        private DateTime m_TuneStart = DateTime.MinValue;

        private double m_MotorPosition = 40.0;

        private double m_MotorFrom;

        private double m_MotorTo;

        private DateTime m_MotorStart = DateTime.MinValue;

        public MaiTaiStandIn()
        {
            WarmupTime = 600;
            PulseTime = 200;
            TuningTime = 400;
            MotorTime = 300;
            OutputPower = 1.5;
            PumpPower = 10.25;
            MinWavelength = 690;
            MaxWavelength = 1040;
            GddMin = 5.25;
            GddMax = 95.75;
            m_Values["SHUT"] = "0";
            m_Values["PDITHER"] = "0";
        }

        /// <summary>
        /// How long (ms) the laser warms up after it is woken.
        /// </summary>
        public int WarmupTime { get; set; }

        /// <summary>
        /// How long (ms) the laser emits after "ON" before it pulses.
        /// </summary>
        public int PulseTime { get; set; }

        /// <summary>
        /// How long (ms) tuning to a new wavelength takes.
        /// </summary>
        public int TuningTime { get; set; }

        /// <summary>
        /// How long (ms) a move of the DeepSee motor takes.
        /// </summary>
        public int MotorTime { get; set; }

        /// <summary>
        /// The output power (W) while pulsing.
        /// </summary>
        public double OutputPower { get; set; }

        /// <summary>
        /// The pump laser power (W) while emitting.
        /// </summary>
        public double PumpPower { get; set; }

        public int MinWavelength { get; set; }

        public int MaxWavelength { get; set; }

        /// <summary>
        /// The soft limits of the DeepSee motor.
        /// </summary>
        public double GddMin { get; set; }

        public double GddMax { get; set; }

        /// <summary>
        /// The fault code the controller reports; 0 for none.
        /// </summary>
        public int Fault { get; set; }

        /// <summary>
        /// True while the key switch locks the laser (reported as fault 119).
        /// </summary>
        public bool KeyLocked { get; set; }

        /// <summary>
        /// True for an older controller whose status word carries no shutter and servo bits.
        /// </summary>
        public bool StatusWithoutShutterAndServo { get; set; }

        /// <summary>
        /// Wakes the laser warmed up and, when pulsing is true, pulsing at the wavelength, before a
        /// test starts the controller.
        /// </summary>
        public void SwitchOn(bool pulsing, int wavelength)
        {
            lock (m_Lock)
            {
                m_WarmupStart = DateTime.MinValue;
                m_Wavelength = wavelength;
                m_EmissionStart = pulsing ? DateTime.MinValue : DateTime.MaxValue;
            }
        }

        private int WarmupPercent
        {
            get
            {
                if (m_WarmupStart == DateTime.MaxValue)
                {
                    return 0;
                }
                double elapsed = (DateTime.Now - m_WarmupStart).TotalMilliseconds;
                return (int)Math.Max(1, Math.Min(100, elapsed * 100 / Math.Max(1, WarmupTime)));
            }
        }

        private bool IsEmitting
        {
            get { return m_EmissionStart != DateTime.MaxValue; }
        }

        private bool IsPulsing
        {
            get { return IsEmitting && DateTime.Now >= m_EmissionStart.AddMilliseconds(PulseTime); }
        }

        protected override string Answer(string command)
        {
            Update();
            int space = command.IndexOf(' ');
            if (!command.EndsWith("?"))
            {
                return space > 0 ? Set(command.Substring(0, space), command.Substring(space + 1)) : Do(command);
            }

            switch (command)
            {
                case "*IDN?":
                    return "StandIn, MaiTai, MT-0001, 2.1.0";
                case "*STB?":
                    return Status().ToString(CultureInfo.InvariantCulture);
                case "SYST:ERR?":
                    return KeyLocked ? "119, key locked" : Fault != 0 ? Fault.ToString(CultureInfo.InvariantCulture) + ", fault" : "0, no error";
                case "WAV:MIN?":
                    return MinWavelength.ToString(CultureInfo.InvariantCulture) + "nm";
                case "WAV:MAX?":
                    return MaxWavelength.ToString(CultureInfo.InvariantCulture) + "nm";
                case "READ:WAV?":
                    return ((int)Math.Round(m_Wavelength)).ToString(CultureInfo.InvariantCulture) + "nm";
                case "READ:PCTW?":
                    return WarmupPercent.ToString(CultureInfo.InvariantCulture) + "%";
                case "READ:POW?":
                    return (IsPulsing ? OutputPower : 0.0).ToString("F3", CultureInfo.InvariantCulture) + "W";
                case "READ:PLAS:POW?":
                    return (IsEmitting ? PumpPower : 0.0).ToString("F3", CultureInfo.InvariantCulture) + "W";
                case "CONT:SLMIN?":
                    return GddMin.ToString("F2", CultureInfo.InvariantCulture) + " %";
                case "CONT:SLMAX?":
                    return GddMax.ToString("F2", CultureInfo.InvariantCulture) + " %";
                case "CONT:DSMPOS?":
                    return m_MotorPosition.ToString("F2", CultureInfo.InvariantCulture) + " %";
            }
            string value;
            return m_Values.TryGetValue(command.TrimEnd('?'), out value) ? value : null;
        }

        private int Status()
        {
            int status = IsPulsing ? 0x02 : IsEmitting ? 0x01 : 0;
            status |= (KeyLocked || Fault != 0) ? 0x10 : 0;
            if (!StatusWithoutShutterAndServo)
            {
                status |= m_Values["SHUT"] == "1" ? 0x04 : 0;
                status |= m_Values["PDITHER"] == "1" ? 0x20 : 0;
            }
            return status;
        }

        private string Do(string command)
        {
            switch (command)
            {
                case "ON":
                    if (m_WarmupStart == DateTime.MaxValue)
                    {
                        m_WarmupStart = DateTime.Now;
                    }
                    else if (WarmupPercent == 100 && !IsEmitting && !KeyLocked && Fault == 0)
                    {
                        m_EmissionStart = DateTime.Now;
                    }
                    break;
                case "OFF":
                    m_EmissionStart = DateTime.MaxValue;
                    m_WarmupStart = DateTime.MaxValue;
                    Update();
                    break;
            }
            return null;
        }

        private string Set(string name, string value)
        {
            switch (name)
            {
                case "WAV":
                    m_TuneFrom = m_Wavelength;
                    m_TuneTo = Math.Max(MinWavelength, Math.Min(MaxWavelength, int.Parse(value, CultureInfo.InvariantCulture)));
                    m_TuneStart = DateTime.Now;
                    break;
                case "CONT:MTRMOV":
                    double target = double.Parse(value, CultureInfo.InvariantCulture);
                    if (target < GddMin || target > GddMax)
                    {
                        return "Soft limited at " + (target < GddMin ? GddMin : GddMax).ToString("F2", CultureInfo.InvariantCulture);
                    }
                    m_MotorFrom = m_MotorPosition;
                    m_MotorTo = target;
                    m_MotorStart = DateTime.Now;
                    return string.Empty;
                case "SHUT":
                    m_Values["SHUT"] = value == "1" && IsEmitting ? "1" : "0";
                    break;
                default:
                    m_Values[name] = value;
                    break;
            }
            return null;
        }

        /// <summary>
        /// Moves the wavelength and the motor on by the time passed; a fault or the key lock stops
        /// the emission and closes the shutter.
        /// </summary>
        private void Update()
        {
            DateTime now = DateTime.Now;
            m_Wavelength = Towards(m_Wavelength, m_TuneFrom, m_TuneTo, m_TuneStart, TuningTime, now);
            m_MotorPosition = Towards(m_MotorPosition, m_MotorFrom, m_MotorTo, m_MotorStart, MotorTime, now);
            if (KeyLocked || Fault != 0)
            {
                m_EmissionStart = DateTime.MaxValue;
            }
            if (!IsEmitting)
            {
                m_Values["SHUT"] = "0";
            }
        }

        private static double Towards(double current, double from, double to, DateTime start, int time, DateTime now)
        {
            if (start == DateTime.MinValue)
            {
                return current;
            }
            double part = Math.Min(1.0, (now - start).TotalMilliseconds / Math.Max(1, time));
            return from + (to - from) * part;
        }
    }
}
