// Stand-in for the shutters of a laser module: each keeps whether it is open (a new one is
// closed). The registry is static; Reset empties it. Log lists the commands in the order they came.
namespace ZENLELIO.MTB.MicControlKernel
{
    using System.Collections.Generic;

    public class ShutterStandIn
    {
        private static readonly Dictionary<string, ShutterStandIn> s_All = new Dictionary<string, ShutterStandIn>();

        private static readonly List<string> s_Log = new List<string>();

        private readonly string m_Name;

        private ShutterStandIn(string name)
        {
            m_Name = name;
        }

        public static ShutterStandIn Get(string name)
        {
            lock (s_All)
            {
                ShutterStandIn standIn;
                if (!s_All.TryGetValue(name, out standIn))
                {
                    standIn = new ShutterStandIn(name);
                    s_All.Add(name, standIn);
                }
                return standIn;
            }
        }

        public static void Reset()
        {
            lock (s_All)
            {
                s_All.Clear();
                s_Log.Clear();
            }
        }

        /// <summary>
        /// "name open" or "name close" for each command received.
        /// </summary>
        public static IList<string> Log
        {
            get
            {
                lock (s_All)
                {
                    return s_Log.ToArray();
                }
            }
        }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            Command(true);
        }

        public void Close()
        {
            Command(false);
        }

        private void Command(bool open)
        {
            lock (s_All)
            {
                IsOpen = open;
                s_Log.Add(m_Name + (open ? " open" : " close"));
            }
        }
    }
}
