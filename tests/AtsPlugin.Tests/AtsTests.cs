using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SlimDX.XAudio2;
using Xunit;

namespace AtsPlugin.Tests
{
    public class AtsTests
    {
        /// <summary>
        /// Returns the private m_voice of the i-th entry in Ats's static motornoise array; it is
        /// null for an entry whose wav could not be loaded, as the last test asserts.
        /// </summary>
        private static SourceVoice Voice(int i)
        {
            CSourceVoice[] voices = (CSourceVoice[])Bve.Field(typeof(Ats), null, "motornoise");
            return (SourceVoice)Bve.Field(typeof(CSourceVoice), voices[i], "m_voice");
        }

        private static int[] Needles(Bve bve)
        {
            // The six panel indices whose readings the needle test compares, in the order of its
            // expected arrays.
            return new[] { bve.Panel[130], bve.Panel[133], bve.Panel[220], bve.Panel[221], bve.Panel[222], bve.Panel[223] };
        }

        /// <summary>
        /// A whole key press with no frame between KeyDown and KeyUp, so the next frame sees the
        /// key already released.
        /// </summary>
        private static void Press(int key)
        {
            Ats.KeyDown(key);
            Ats.KeyUp(key);
        }

        private static void Xdotool(string args)
        {
            using (Process xdotool = Process.Start("xdotool", args))
            {
                xdotool.WaitForExit();
            }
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
                // Ten frames of 100 ms give one second at 20 km/h and 200 A, with power notch 4,
                // doors closed and reverser forward.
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
                // The expected ratio is 0.06279126 × (20 + 100 × 0.0082) = 0.06279126 × 20.82 ≈
                // 1.30731, checked to four decimal places.
                Assert.Equal(0.06279126f * (20f + 100f * 0.0082f), Voice(38).FrequencyRatio, 4);
            }
        }

        [Fact]
        public void TheSpeedRelaySoundsOnceEachWayThrough5KmH()
        {
            using (Bve bve = new Bve())
            {
                // A first frame at rest before the sweep, so the 3 km/h frame follows a frame at
                // 0.
                bve.Frame(0f, 0f);
                int[] plays = new int[256];
                // The speeds rise 3, 6, 9 and fall back to 0, crossing 5 km/h once upward (3 to 6)
                // and once downward (6 to 3).
                foreach (float speed in new float[] { 3f, 6f, 9f, 6f, 3f, 0f })
                {
                    bve.Frame(speed, 0f);
                    plays[97] += bve.Sound[97] == Ats.ATS_SOUND_PLAY ? 1 : 0;
                    plays[98] += bve.Sound[98] == Ats.ATS_SOUND_PLAY ? 1 : 0;
                }
                // Each sound is counted on every frame on which it reads PLAY, so a count of one
                // means it reads PLAY on a single frame and not on the frames after the crossing.
                Assert.Equal(1, plays[98]);
                Assert.Equal(1, plays[97]);
            }
        }

        [Fact]
        public void HeadlightAndBeamKeysSwitchThePanelAndSound()
        {
            using (Bve bve = new Bve())
            {
                Press(Ats.ATS_KEY_C1);
                bve.Frame(0f, 0f);
                Assert.Equal(new[] { 1, 0, Ats.ATS_SOUND_PLAY }, new[] { bve.Panel[135], bve.Panel[136], bve.Sound[107] });
                // Two KeyDowns before one KeyUp, as from a held key that repeats, still toggle
                // only once: afterwards panel 135 is off and 136 is on.
                Ats.KeyDown(Ats.ATS_KEY_C2);
                Ats.KeyDown(Ats.ATS_KEY_C2);
                Ats.KeyUp(Ats.ATS_KEY_C2);
                bve.Frame(0f, 0f);
                Assert.Equal(new[] { 0, 1, Ats.ATS_SOUND_PLAY }, new[] { bve.Panel[135], bve.Panel[136], bve.Sound[110] });
                // Pressing C2 then C1 leaves both lamps off, with sounds 109 and 108 playing.
                Press(Ats.ATS_KEY_C2);
                Press(Ats.ATS_KEY_C1);
                bve.Frame(0f, 0f);
                Assert.Equal(new[] { 0, 0, Ats.ATS_SOUND_PLAY, Ats.ATS_SOUND_PLAY }, new[] { bve.Panel[135], bve.Panel[136], bve.Sound[109], bve.Sound[108] });
            }
        }

        [Fact]
        public void RegenerationCutDropsTheReverserWhileBraking()
        {
            using (Bve bve = new Bve())
            {
                Ats.DoorClose();
                Ats.SetReverser(1);
                Ats.SetBrake(3);
                // With brake 3 at 30 km/h and -100 A, the reverser stays forward until E is
                // pressed.
                Assert.Equal(1, bve.Frame(30f, -100f).Reverser);
                Press(Ats.ATS_KEY_E);
                Assert.Equal(0, bve.Frame(30f, -100f).Reverser);
                Ats.SetBrake(0);
                // Releasing the brake with the current at 0 brings the reverser back to 1.
                Assert.Equal(1, bve.Frame(30f, 0f).Reverser);
            }
        }

        [Fact]
        public void DirectBrakeAppliesBelowNotch6AndAddsItsPressureWhileRegenerating()
        {
            using (Bve bve = new Bve())
            {
                // Brake 2 is below notch 6, so F turns the returned brake into 10, above the 8
                // service notches that Bve puts in the spec.
                Ats.SetBrake(2);
                Press(Ats.ATS_KEY_F);
                Assert.Equal(10, bve.Frame(0f, 0f).Brake);
                Assert.Equal(new[] { Ats.ATS_SOUND_PLAY, Ats.ATS_SOUND_PLAY }, new[] { bve.Sound[227], bve.Sound[223] });
                // At brake 7 the handle passes through at rest; at 30 km/h with -100 A of
                // regenerating current, 10 is added, giving 17.
                Ats.SetBrake(7);
                Assert.Equal(7, bve.Frame(0f, 0f).Brake);
                Assert.Equal(17, bve.Frame(30f, -100f).Brake);
                Assert.True(bve.Panel[130] > 0);
                // A second press of F releases it: brake 7 again, sounds 228 and 224, and after
                // ten more frames (one second) panel 130 is back to 0.
                Press(Ats.ATS_KEY_F);
                Assert.Equal(7, bve.Frame(30f, 0f).Brake);
                Assert.Equal(new[] { Ats.ATS_SOUND_PLAY, Ats.ATS_SOUND_PLAY }, new[] { bve.Sound[228], bve.Sound[224] });
                for (int i = 0; i < 10; i++)
                {
                    bve.Frame(30f, 0f);
                }
                Assert.Equal(0, bve.Panel[130]);
            }
        }

        [Fact]
        public void PanelLightKeyTogglesPanel252()
        {
            using (Bve bve = new Bve())
            {
                Press(Ats.ATS_KEY_I);
                bve.Frame(0f, 0f);
                Assert.Equal(1, bve.Panel[252]);
                Press(Ats.ATS_KEY_I);
                bve.Frame(0f, 0f);
                Assert.Equal(0, bve.Panel[252]);
            }
        }

        [Fact]
        public void NeedlesFollowThePressureTableAndCalibrationModeOverridesThem()
        {
            using (Bve bve = new Bve())
            {
                // With bc 250 and mr 750 in the usual mode, the needles read 200 and 700, and 10
                // on the other four.
                bve.Frame(0f, 0f, 250f, 750f);
                Assert.Equal(new[] { 200, 700, 10, 10, 10, 10 }, Needles(bve));
            }
            // An empty PanelModify.txt beside the dll lets the calibration keys act in the next
            // Bve. It is deleted in finally so that no other test loads with it.
            string modify = Path.Combine(Bve.Dir, "PanelModify.txt");
            File.WriteAllText(modify, "");
            try
            {
                using (Bve bve = new Bve())
                {
                    // S followed by two C1 presses gives 20, 700, 0, 0, 2, 0 from the same
                    // pressures; a further S, two C1 and a C2 give 200, 10, 0, 0, 1, 0.
                    Press(Ats.ATS_KEY_S);
                    Press(Ats.ATS_KEY_C1);
                    Press(Ats.ATS_KEY_C1);
                    bve.Frame(0f, 0f, 250f, 750f);
                    Assert.Equal(new[] { 20, 700, 0, 0, 2, 0 }, Needles(bve));
                    Press(Ats.ATS_KEY_S);
                    Press(Ats.ATS_KEY_C1);
                    Press(Ats.ATS_KEY_C1);
                    Press(Ats.ATS_KEY_C2);
                    bve.Frame(0f, 0f, 250f, 750f);
                    Assert.Equal(new[] { 200, 10, 0, 0, 1, 0 }, Needles(bve));
                    // A third S restores the table readings.
                    Press(Ats.ATS_KEY_S);
                    bve.Frame(0f, 0f, 250f, 750f);
                    Assert.Equal(new[] { 200, 700, 10, 10, 10, 10 }, Needles(bve));
                }
            }
            finally
            {
                File.Delete(modify);
            }
        }

        [Fact]
        public void DoorsDropTheReverserAndChimeUntilClosedOrTheConductorSwitchCloses()
        {
            using (Bve bve = new Bve())
            {
                Ats.DoorClose();
                Ats.SetReverser(1);
                Ats.DoorOpen();
                // Opening the doors drops the reverser to 0 and plays sound 96.
                Assert.Equal(0, bve.Frame(0f, 0f).Reverser);
                Assert.Equal(Ats.ATS_SOUND_PLAY, bve.Sound[96]);
                // 29 more frames make 30 frames, three seconds, since the doors opened. By then
                // sound 31 reads STOP, and on the next frame sounds 31 to 33 all read -1.
                for (int i = 0; i < 29; i++)
                {
                    bve.Frame(0f, 0f);
                }
                Assert.Equal(Ats.ATS_SOUND_STOP, bve.Sound[31]);
                bve.Frame(0f, 0f);
                Assert.Equal(new[] { -1, -1, -1 }, new[] { bve.Sound[31], bve.Sound[32], bve.Sound[33] });
                // Closing the doors restores the reverser and plays 95 while stopping 31 and 33.
                Ats.DoorClose();
                Assert.Equal(1, bve.Frame(0f, 0f).Reverser);
                Assert.Equal(new[] { Ats.ATS_SOUND_PLAY, Ats.ATS_SOUND_STOP, Ats.ATS_SOUND_STOP }, new[] { bve.Sound[95], bve.Sound[31], bve.Sound[33] });
                Ats.DoorOpen();
                // After the doors have been open for 31 frames, sound 31 loops. The line written
                // next announces the conductor switch closed, and after 200 ms the following frame
                // stops 31 to 33.
                for (int i = 0; i < 31; i++)
                {
                    bve.Frame(0f, 0f);
                }
                Assert.Equal(Ats.ATS_SOUND_PLAYLOOPING, bve.Sound[31]);
                Console.WriteLine("車掌スイッチ: 閉");
                Thread.Sleep(200);
                bve.Frame(0f, 0f);
                Assert.Equal(new[] { Ats.ATS_SOUND_STOP, Ats.ATS_SOUND_STOP, Ats.ATS_SOUND_STOP }, new[] { bve.Sound[31], bve.Sound[32], bve.Sound[33] });
                Ats.DoorClose();
            }
        }

        [Fact]
        public void BrakeStepShowsTheNotchAfterAMomentAndPanel68BlinksWithPanel3()
        {
            using (Bve bve = new Bve())
            {
                bool fullService = false;
                bool notch = false;
                for (int i = 0; i < 40; i++)
                {
                    // Brake 3 is set anew before each pair of frames. The first frame of a pair
                    // may show 8 or 3 on panel 30; the second must show 3.
                    Ats.SetBrake(3);
                    bve.Frame(0f, 0f);
                    fullService |= bve.Panel[30] == 8;
                    notch |= bve.Panel[30] == 3;
                    bve.Frame(0f, 0f);
                    Assert.Equal(3, bve.Panel[30]);
                }
                // Over 40 pairs, both 8 and 3 must have shown at least once on a first frame.
                Assert.True(fullService && notch);
                bve.Frame(0f, 0f);
                Assert.Equal(0, bve.Panel[68]);
                // The panel array stays from frame to frame, so panel 3 set here reaches the next
                // Elapse.
                bve.Panel[3] = 1;
                string blink = "";
                for (int i = 0; i < 12; i++)
                {
                    bve.Frame(0f, 0f);
                    blink += bve.Panel[68];
                }
                // Over 12 frames (1.2 s), panel 68 reads 1 six times, then 2 five times, then 1
                // again.
                Assert.Equal("111111222221", blink);
            }
        }

        [Fact]
        public void PowerHandleKeepsTheHigherNotchUntilReleased()
        {
            using (Bve bve = new Bve())
            {
                // Setting 3 then 1 with no frame between still returns 3; only 0 brings the
                // returned power down.
                Ats.SetPower(3);
                Ats.SetPower(1);
                Assert.Equal(3, bve.Frame(0f, 0f).Power);
                Ats.SetPower(0);
                Assert.Equal(0, bve.Frame(0f, 0f).Power);
            }
        }

        [Fact]
        public void ShockWhenTheCurrentPassesNoLoadAndBreakerWhenPowerIsTakenWithDoorsClosed()
        {
            using (Bve bve = new Bve())
            {
                // A frame at 20 km/h and 0 A before power is taken.
                bve.Frame(20f, 0f);
                Ats.DoorOpen();
                Ats.SetReverser(1);
                Ats.SetPower(4);
                // With the doors open, 50 A at notch 4 plays neither sound 211 nor 200.
                bve.Frame(20f, 50f);
                Assert.NotEqual(Ats.ATS_SOUND_PLAY, bve.Sound[211]);
                Assert.NotEqual(Ats.ATS_SOUND_PLAY, bve.Sound[200]);
                Ats.DoorClose();
                // After the doors close, 150 A plays both.
                bve.Frame(20f, 150f);
                Assert.Equal(new[] { Ats.ATS_SOUND_PLAY, Ats.ATS_SOUND_PLAY }, new[] { bve.Sound[211], bve.Sound[200] });
            }
        }

        [Fact]
        public void HoldingPStopsTheAudioEngineUntilReleased()
        {
            using (Bve bve = new Bve())
            {
                // The engine object is read once; IsStarted then shows what each frame did to it.
                XAudio2 engine = (XAudio2)Bve.Field(typeof(Ats), null, "pXAudio2");
                Xdotool("keydown p");
                try
                {
                    // While P is held, a frame stops the engine. The keyup runs in finally, so P
                    // is not left held for later tests.
                    bve.Frame(0f, 0f);
                    Assert.False(engine.IsStarted);
                }
                finally
                {
                    Xdotool("keyup p");
                }
                // Once P is up, the next frame starts the engine again.
                bve.Frame(0f, 0f);
                Assert.True(engine.IsStarted);
            }
        }

        [Fact]
        public void DisposeFreesTheVoicesAndTheEngineAndLoadWorksAgain()
        {
            // Not in a using block, so the voice and the engine can be checked after Dispose.
            Bve bve = new Bve();
            bve.Frame(20f, 200f);
            SourceVoice voice = Voice(37);
            XAudio2 engine = (XAudio2)Bve.Field(typeof(Ats), null, "pXAudio2");
            bve.Dispose();
            Assert.True(voice.IsDisposed);
            Assert.False(engine.IsStarted);
            // Dispose also clears Ats's static pXAudio2 field.
            Assert.Null(Bve.Field(typeof(Ats), null, "pXAudio2"));
            // A second Bve loads again, and its motor noise plays.
            using (Bve again = new Bve())
            {
                again.Frame(20f, 200f);
                Assert.True(Voice(37).IsPlaying);
            }

            Array.Clear((CSourceVoice[])Bve.Field(typeof(Ats), null, "motornoise"), 0, 59);
            XAudio2.NoAudioDevice = true;
            try
            {
                // Load is not wrapped in Assert.Throws, so it must return normally; the failure
                // only has to appear in the log.
                Ats.Load();
            }
            finally
            {
                XAudio2.NoAudioDevice = false;
            }
            Assert.Contains("XAudio2作成失敗", File.ReadAllText(Path.Combine(Bve.Dir, "XAudio2初期化ログ.txt")));
            // Called directly, because no Bve owns this load.
            Ats.Dispose();
        }

        [Fact]
        public void AMotorNoiseFileThatCannotBeLoadedIsLoggedAndLeftSilent()
        {
            // 99.wav under MotorNoise is moved aside for the test and moved back in finally, even
            // when an assertion fails.
            string wav = Path.Combine(Bve.Dir, "MotorNoise", "99.wav");
            File.Move(wav, wav + ".off");
            try
            {
                using (Bve bve = new Bve())
                {
                    // At 1 km/h and -100 A, panel 34 shows 200, voice 58 is null, voice 57 still
                    // plays and the log names 99.wav.
                    bve.Frame(1f, -100f);
                    Assert.Equal(200, bve.Panel[34]);
                    Assert.Null(Voice(58));
                    Assert.True(Voice(57).IsPlaying);
                    Assert.Contains("99.wav", File.ReadAllText(Path.Combine(Bve.Dir, "XAudio2初期化ログ.txt")));
                }
            }
            finally
            {
                File.Move(wav + ".off", wav);
            }
        }
    }
}
