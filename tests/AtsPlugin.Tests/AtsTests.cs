using SlimDX.XAudio2;
using Xunit;

namespace AtsPlugin.Tests
{
    public class AtsTests
    {
        private static SourceVoice Voice(int i)
        {
            CSourceVoice[] voices = (CSourceVoice[])Bve.Field(typeof(Ats), null, "motornoise");
            return (SourceVoice)Bve.Field(typeof(CSourceVoice), voices[i], "m_voice");
        }

        [Fact]
        public void PoweringShowsTheInvertersValuesAndDrivesTheMotorNoise()
        {
            using (Bve bve = new Bve())
            {
                Ats.DoorClose();
                Ats.SetReverser(1);
                Ats.SetBrake(0);
                Ats.SetPower(4);
                Ats.ATS_HANDLES handles = default(Ats.ATS_HANDLES);
                for (int i = 0; i < 10; i++)
                {
                    handles = bve.Frame(20f, 200f);
                }
                Assert.Equal(4, handles.Power);
                Assert.Equal(1, handles.Reverser);
                Assert.Equal(565, bve.Panel[26]);
                Assert.Equal(99, bve.Panel[34]);
                Assert.InRange(bve.Panel[232], 1310, 1700);
                Assert.True(Voice(37).IsPlaying);
                Assert.True(Voice(38).Volume > 0f);
                Assert.Equal(0.06279126f * (20f + 100f * 0.0082f), Voice(38).FrequencyRatio, 4);
            }
        }

        [Fact]
        public void TheSpeedRelaySoundsOnceEachWayThrough5KmH()
        {
            using (Bve bve = new Bve())
            {
                bve.Frame(0f, 0f);
                int[] plays = new int[256];
                foreach (float speed in new float[] { 3f, 6f, 9f, 6f, 3f, 0f })
                {
                    bve.Frame(speed, 0f);
                    plays[97] += bve.Sound[97] == Ats.ATS_SOUND_PLAY ? 1 : 0;
                    plays[98] += bve.Sound[98] == Ats.ATS_SOUND_PLAY ? 1 : 0;
                }
                Assert.Equal(1, plays[98]);
                Assert.Equal(1, plays[97]);
            }
        }
    }
}
