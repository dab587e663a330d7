// Stand-in for a device on a string port of the CAN server (laser controllers): it keeps the
// values it is sent ("VW=900") and answers queries of them ("?VW" answers "900"). Each stand-in
// is registered under the name of its port, so that tests reach it.
namespace ZENLELIO.MTB.StandIns
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class StringDeviceStandIn
    {
        private static readonly Dictionary<string, StringDeviceStandIn> s_Ports = new Dictionary<string, StringDeviceStandIn>();

        private readonly List<string> m_Received = new List<string>();

        /// <summary>
        /// The values set on the device, by name.
        /// </summary>
        protected readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();

        protected readonly object m_Lock = new object();

        /// <summary>
        /// Creates a stand-in of the named class and registers it under the port name; null when
        /// there is no such class.
        /// </summary>
        public static StringDeviceStandIn Create(string portName, string className)
        {
            Type type = typeof(StringDeviceStandIn).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == className && typeof(StringDeviceStandIn).IsAssignableFrom(t));
            if (type == null)
            {
                return null;
            }
            StringDeviceStandIn standIn = (StringDeviceStandIn)Activator.CreateInstance(type);
            lock (s_Ports)
            {
                s_Ports[portName] = standIn;
            }
            return standIn;
        }

        /// <summary>
        /// The stand-in attached to the named port; null when there is none.
        /// </summary>
        public static StringDeviceStandIn Get(string portName)
        {
            lock (s_Ports)
            {
                StringDeviceStandIn standIn;
                return s_Ports.TryGetValue(portName, out standIn) ? standIn : null;
            }
        }

        /// <summary>
        /// Every string the device received, as it was sent.
        /// </summary>
        public IList<string> Received
        {
            get
            {
                lock (m_Lock)
                {
                    return m_Received.ToList();
                }
            }
        }

        /// <summary>
        /// The commands the device received, without their line ends.
        /// </summary>
        public IList<string> Commands
        {
            get { return Received.Select(r => r.TrimEnd('\r', '\n')).ToList(); }
        }

        public string this[string name]
        {
            get
            {
                lock (m_Lock)
                {
                    string value;
                    return m_Values.TryGetValue(name, out value) ? value : null;
                }
            }
            set
            {
                lock (m_Lock)
                {
                    m_Values[name] = value;
                }
            }
        }

        /// <summary>
        /// Takes a string from the port and returns the answer, or null when the device gives none.
        /// The command ends before the line ends and the port's end-of-message character.
        /// </summary>
        public string Receive(string message, char terminationChar)
        {
            lock (m_Lock)
            {
                m_Received.Add(message);
                return Answer(message.TrimEnd('\r', '\n', terminationChar));
            }
        }

        /// <summary>
        /// "NAME=value" stores the value and answers an empty line; "?NAME" answers the stored
        /// value. Anything else gets no answer.
        /// </summary>
        protected virtual string Answer(string command)
        {
            int equals = command.IndexOf('=');
            if (equals > 0)
            {
                m_Values[command.Substring(0, equals)] = command.Substring(equals + 1);
                return string.Empty;
            }

            string value;
            if (command.StartsWith("?") && m_Values.TryGetValue(command.Substring(1), out value))
            {
                return value;
            }
            return null;
        }
    }
}
