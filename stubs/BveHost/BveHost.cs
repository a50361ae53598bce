// Stand-in for BVE Trainsim, the Windows program that loads this ATS plug-in. It does BVE's part and no more:
// it loads the plug-in and calls it from commands read from standard input, one a line (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using AtsPlugin;

namespace BveHost
{
    class BveHost
    {
        private static TextWriter m_output;
        private static int[] m_panel = new int[256];
        private static int[] m_sound = new int[256];
        private static int[] m_panelPre = new int[256];
        private static int[] m_soundPre = new int[256];

        static void Main()
        {
            m_output = Console.Out;
            // Only Load runs here before input is read; BVE goes on to call SetVehicleSpec and
            // Initialize by itself, whereas this host calls them only for spec and init lines.
            Ats.Load();
            m_output.WriteLine("version 0x" + Ats.GetPluginVersion().ToString("x"));
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                try
                {
                    Run(line.Trim().Split(' '), line.Trim());
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException)
                {
                    m_output.WriteLine("cannot read: " + line);
                }
            }
            Ats.Dispose();
        }

        private static int Int(string s)
        {
            return int.Parse(s, CultureInfo.InvariantCulture);
        }

        private static float Float(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        private static void Run(string[] t, string line)
        {
            switch (t[0])
            {
            case "spec":
                Ats.SetVehicleSpec(new Ats.ATS_VEHICLESPEC { BrakeNotches = Int(t[1]), PowerNotches = Int(t[2]), AtsNotch = Int(t[3]), B67Notch = Int(t[4]), Cars = Int(t[5]) });
                break;
            case "init":
                Ats.Initialize(Int(t[1]));
                break;
            case "power":
                Ats.SetPower(Int(t[1]));
                break;
            case "brake":
                Ats.SetBrake(Int(t[1]));
                break;
            case "reverser":
                Ats.SetReverser(Int(t[1]));
                break;
            case "keydown":
                Ats.KeyDown(Key(t[1]));
                break;
            case "keyup":
                Ats.KeyUp(Key(t[1]));
                break;
            case "horn":
                Ats.HornBlow(Int(t[1]));
                break;
            case "dooropen":
                Ats.DoorOpen();
                break;
            case "doorclose":
                Ats.DoorClose();
                break;
            case "signal":
                Ats.SetSignal(Int(t[1]));
                break;
            case "beacon":
                Ats.SetBeaconData(new Ats.ATS_BEACONDATA { Type = Int(t[1]), Signal = Int(t[2]), Distance = Float(t[3]), Optional = Int(t[4]) });
                break;
            // Elapse runs only when an elapse line is read, with the time and state given on that
            // line; BVE itself calls Elapse once every frame with the simulated state.
            case "elapse":
                Elapse(new Ats.ATS_VEHICLESTATE { Time = Int(t[1]), Speed = Float(t[2]), Current = Float(t[3]), BcPressure = Float(t[4]), MrPressure = Float(t[5]) });
                break;
            case "console":
                if (t.Length < 2)
                {
                    throw new FormatException();
                }
                Console.WriteLine(line.Substring("console ".Length));
                Thread.Sleep(50);
                break;
            default:
                throw new FormatException();
            }
        }

        private static int Key(string s)
        {
            int key = Int(s);
            if (key < Ats.ATS_KEY_S || key > Ats.ATS_KEY_L)
            {
                throw new FormatException();
            }
            return key;
        }

        private static unsafe void Elapse(Ats.ATS_VEHICLESTATE vs)
        {
            Ats.ATS_HANDLES handles;
            fixed (int* p_panel = m_panel, p_sound = m_sound)
            {
                handles = Ats.Elapse(vs, p_panel, p_sound);
            }
            m_output.WriteLine("handles power=" + handles.Power + " brake=" + handles.Brake + " reverser=" + handles.Reverser);
            PrintChanges("panel", m_panel, m_panelPre);
            PrintChanges("sound", m_sound, m_soundPre);
        }

        private static void PrintChanges(string name, int[] values, int[] previous)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] != previous[i])
                {
                    m_output.WriteLine(name + "[" + i + "]=" + values[i]);
                    previous[i] = values[i];
                }
            }
        }
    }
}
