/*
 * Stands in for the host. The constructor loads the plug-in, optionally naming one detail module
 * in detailmodulesx64.txt beside the dll for that load only, then sets a fixed vehicle spec and
 * neutral handles. Frame advances the clock and hands the arrays to Elapse, and Dispose unloads.
 * Plug-in state is static, so the assembly attribute runs tests one at a time.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AtsPlugin.Tests
{
    // Calls the plug-in as BVE does, with a panel and a sound array that stay from frame to frame.
    class Bve : IDisposable
    {
        public static readonly string Dir = Path.GetDirectoryName(new Uri(typeof(Ats).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// Static, so Time keeps rising by 100 ms per frame across every Bve in the run.
        /// </summary>
        private static int s_time;
        public int[] Panel = new int[256];
        public int[] Sound = new int[256];

        public Bve(string detailModule = null)
        {
            string list = Path.Combine(Dir, "detailmodulesx64.txt");
            if (detailModule != null)
            {
                File.WriteAllText(list, detailModule + "\n");
            }
            try
            {
                Ats.Load();
            }
            finally
            {
                // Deleted in finally, so the next Bve without a module loads none.
                File.Delete(list);
            }
            Ats.SetVehicleSpec(new Ats.ATS_VEHICLESPEC { BrakeNotches = 8, PowerNotches = 4, AtsNotch = 1, B67Notch = 6, Cars = 4 });
            Ats.Initialize(Ats.ATS_INIT_SVC);
            Ats.SetPower(0);
            Ats.SetBrake(0);
            Ats.SetReverser(0);
        }

        public unsafe Ats.ATS_HANDLES Frame(float speed, float current, float bc = 0f, float mr = 800f)
        {
            s_time += 100;
            // fixed pins both arrays, so the pointers stay valid during Elapse.
            fixed (int* p_panel = Panel, p_sound = Sound)
            {
                return Ats.Elapse(new Ats.ATS_VEHICLESTATE { Time = s_time, Speed = speed, Current = current, BcPressure = bc, MrPressure = mr }, p_panel, p_sound);
            }
        }

        public static object Field(Type type, object obj, string name)
        {
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(obj);
        }

        public void Dispose()
        {
            Ats.Dispose();
        }
    }
}
