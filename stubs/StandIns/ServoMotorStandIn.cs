// Stand-in for a servo motor and its controller on the servo CAN (spectral-unit servos, grating,
// zoom): it keeps its position, whether it has made its reference run, its status word and the
// calibration table it was sent; a move goes straight to the position it is sent. Each stand-in
// is registered under the unique name of its servo component, so that tests reach it.
namespace ZENLELIO.MTB.StandIns
{
    using System.Collections.Generic;

    public class ServoMotorStandIn
    {
        /// <summary>
        /// Status bit: the servo is motorized (answers to position commands).
        /// </summary>
        public const ushort Motorized = 0x0001;

        private static readonly Dictionary<string, ServoMotorStandIn> s_Motors = new Dictionary<string, ServoMotorStandIn>();

        private ServoMotorStandIn()
        {
            Status = Motorized;
        }

        public int Position { get; set; }

        public bool IsInitialized { get; set; }

        public ushort Status { get; set; }

        /// <summary>
        /// The (input, output) points of the calibration it was sent.
        /// </summary>
        public List<KeyValuePair<double, double>> CalibrationTable { get; set; }

        /// <summary>
        /// The stand-in of the named servo; one never reached before is created at position 0,
        /// motorized, without reference run.
        /// </summary>
        public static ServoMotorStandIn Get(string name)
        {
            lock (s_Motors)
            {
                ServoMotorStandIn motor;
                if (!s_Motors.TryGetValue(name, out motor))
                {
                    motor = new ServoMotorStandIn();
                    s_Motors.Add(name, motor);
                }
                return motor;
            }
        }

        public void MoveTo(int position)
        {
            Position = position;
        }

        /// <summary>
        /// The reference run: the motor knows its position from now on.
        /// </summary>
        public void Initialize()
        {
            IsInitialized = true;
        }
    }
}
