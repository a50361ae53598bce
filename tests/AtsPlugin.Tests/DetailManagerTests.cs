/*
 * Names a detail module in the list for the load and checks what reaches the plug-in's callers.
 * testmodule.so returns brake 4 for handle 3 and writes 231 and 150, the current given, to panels
 * 100 and 101. A module of another version makes GetPluginVersion throw, and with no module brake
 * 5 comes back unchanged.
 */
using System;
using Xunit;

namespace AtsPlugin.Tests
{
    public class DetailManagerTests
    {
        [Fact]
        public void AModuleListedBesideTheDllGetsTheHandlesAndAnswersThroughElapse()
        {
            using (Bve bve = new Bve("testmodule.so"))
            {
                Assert.Equal(Ats.ATS_VERSION, Ats.GetPluginVersion());
                Ats.DoorClose();
                Ats.SetReverser(1);
                Ats.SetPower(2);
                Ats.SetBrake(3);
                Ats.ATS_HANDLES handles = bve.Frame(30f, 150f);
                Assert.Equal(4, handles.Brake);
                Assert.Equal(231, bve.Panel[100]);
                Assert.Equal(150, bve.Panel[101]);
            }
        }

        [Fact]
        public void AModuleOfAnotherVersionIsRefused()
        {
            using (new Bve("oldmodule.so"))
            {
                Assert.Throws<Exception>(() => Ats.GetPluginVersion());
            }
        }

        [Fact]
        public void WithNoModuleTheBrakeHandlePassesThrough()
        {
            using (Bve bve = new Bve())
            {
                Ats.SetBrake(5);
                Assert.Equal(5, bve.Frame(0f, 0f).Brake);
            }
        }
    }
}
