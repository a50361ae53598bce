/*
 * Runs a train-side plugin whose static entry points are each forwarded first to the DetailManager
 * singleton, then add their own handling for handles, panel values, sounds and a layered
 * motor-noise model. Load must run before anything else: it reads the notch and needle tables,
 * opens XAudio2, loads the motor-noise voices and derives the crossfade coefficients that Elapse
 * reads. SetPower, SetBrake, SetReverser, the key and door handlers and SetBeaconData only update
 * shared static fields. Elapse consumes those fields once per frame to compute inverter current,
 * voltage and a pulse mode, then panel outputs, triggered sounds and per-voice volume and pitch.
 * Elapse commits all voice changes under one operation ID, and Dispose releases the audio objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using SlimDX.XAudio2;

namespace AtsPlugin
{
	/// <summary>
	/// Static holder for all plugin state, so every entry point reads and writes the same fields
	/// and nothing here is per-instance.
	/// </summary>
	public class Ats
	{
		/// <summary>
		/// Vehicle description passed once to SetVehicleSpec; only PowerNotches, BrakeNotches and
		/// Cars are read here.
		/// </summary>
		public struct ATS_VEHICLESPEC
		{
			public int BrakeNotches;

			public int PowerNotches;

			public int AtsNotch;

			public int B67Notch;

			public int Cars;
		}

		/// <summary>
		/// Per-frame vehicle state given to Elapse; the sign of Current selects the powering
		/// (&gt;0), braking (&lt;0) or coasting (0) branch throughout Elapse.
		/// </summary>
		public struct ATS_VEHICLESTATE
		{
			public double Location;

			public float Speed;

			public int Time;

			public float BcPressure;

			public float MrPressure;

			public float ErPressure;

			public float BpPressure;

			public float SapPressure;

			public float Current;
		}

		/// <summary>
		/// Beacon record for SetBeaconData, which acts only on Type 100 and 8300 and reads
		/// Optional.
		/// </summary>
		public struct ATS_BEACONDATA
		{
			public int Type;

			public int Signal;

			public float Distance;

			public int Optional;
		}

		/// <summary>
		/// Handle positions returned by Elapse; Reverser may be forced to 0, Power is replaced by
		/// g_power and ConstantSpeed is always 0 on return.
		/// </summary>
		public struct ATS_HANDLES
		{
			public int Brake;

			public int Power;

			public int Reverser;

			public int ConstantSpeed;
		}

		/// <summary>
		/// Value returned by GetPluginVersion regardless of what DetailManager reports.
		/// </summary>
		public const int ATS_VERSION = 131072;

		public const int ATS_KEY_S = 0;

		public const int ATS_KEY_A1 = 1;

		public const int ATS_KEY_A2 = 2;

		public const int ATS_KEY_B1 = 3;

		public const int ATS_KEY_B2 = 4;

		public const int ATS_KEY_C1 = 5;

		public const int ATS_KEY_C2 = 6;

		public const int ATS_KEY_D = 7;

		public const int ATS_KEY_E = 8;

		public const int ATS_KEY_F = 9;

		public const int ATS_KEY_G = 10;

		public const int ATS_KEY_H = 11;

		public const int ATS_KEY_I = 12;

		public const int ATS_KEY_J = 13;

		public const int ATS_KEY_K = 14;

		public const int ATS_KEY_L = 15;

		public const int ATS_INIT_REMOVED = 2;

		public const int ATS_INIT_EMG = 1;

		public const int ATS_INIT_SVC = 0;

		public const int ATS_SOUND_STOP = -10000;

		public const int ATS_SOUND_PLAY = 1;

		public const int ATS_SOUND_PLAYLOOPING = -1;

		public const int ATS_SOUND_CONTINUE = 2;

		public const int ATS_HORN_PRIMARY = 0;

		public const int ATS_HORN_SECONDARY = 1;

		public const int ATS_HORN_MUSIC = 2;

		public const int ATS_CONSTANTSPEED_CONTINUE = 0;

		public const int ATS_CONSTANTSPEED_ENABLE = 1;

		public const int ATS_CONSTANTSPEED_DISABLE = 2;

		/// <summary>
		/// Set while the P key is held during Elapse; the engine is then stopped at the end of that
		/// frame and restarted at the start of the next Elapse.
		/// </summary>
		private static bool l_pause = false;

		private static string g_module_dir;

		/// <summary>
		/// Last notch accepted by SetPower; negative values are treated alongside brake notches in
		/// the braking logic of Elapse.
		/// </summary>
		private static int g_power;

		private static int g_brake;

		private static int g_reverser;

		/// <summary>
		/// Power notch count from the vehicle spec, used to map a vehicle notch onto the notch
		/// index expected by CInvCurrent.
		/// </summary>
		private static int g_powerNotchCount;

		/// <summary>
		/// One above the service maximum, so with 8 brake notches this is 9.
		/// </summary>
		private static int g_emg_brk;

		private static int g_svc_brk;

		/// <summary>
		/// Absolute speed of this frame and the previous one, compared against 5 to fire the relay
		/// sounds on a crossing.
		/// </summary>
		private static float g_speedabs;

		private static float g_speedabs_pre;

		/// <summary>
		/// Line voltage in integer steps, recomputed only when time500 reaches 500 and always
		/// clamped to MIN_VOLTAGE..MAX_VOLTAGE; also the divisor of mod_rate.
		/// </summary>
		private static int voltage;

		/// <summary>
		/// Random-walk base for voltage, moved in steps of 10 and held within
		/// MIN_V_BASE..MAX_V_BASE.
		/// </summary>
		private static float v_base;

		/// <summary>
		/// Accumulates deltaT; each time it reaches 500 the voltage is recomputed and the remainder
		/// kept.
		/// </summary>
		private static int time500;

		private static int s_rand;

		private static Random g_rand_dev = new Random();

		/// <summary>
		/// vs.Time from the previous Elapse, the base for deltaT.
		/// </summary>
		private static int g_time;

		/// <summary>
		/// Blink timer for p_panel[68], reset whenever p_panel[3] is 0.
		/// </summary>
		private static int g_tmr;

		/// <summary>
		/// Magnitude of the current vector, sqrt(id² + iq²), shown on the ammeter and used for the
		/// voltage drop.
		/// </summary>
		private static float RealAmp;

		private static float g_current_pre;

		/// <summary>
		/// Frame interval; it is assigned partway through Elapse, so the code above that assignment
		/// still uses the previous frame's interval.
		/// </summary>
		private static int deltaT;

		/// <summary>
		/// Real BC pressure of the previous frame, used to detect rises and falls.
		/// </summary>
		private static float bc_pre = 0f;

		/// <summary>
		/// Extra pressure added to the displayed BC gauge while g_chokuyobi is on, decayed back to
		/// 0 after it is turned off.
		/// </summary>
		private static float bc_chokuyobi = 0f;

		private static float bc_chokuyobi_pre = 0f;

		private static int chokuyobiDefeatTime = 0;

		private static int chokuyobiAfterApplyTime = 0;

		/// <summary>
		/// first marks that a release sequence is pending after g_chokuyobi turns off; second stays
		/// true until the real BC pressure first falls.
		/// </summary>
		private static pair<bool, bool> chokuyobi_state = new pair<bool, bool>(false, false);

		/// <summary>
		/// Each toggle flag has a Push latch that KeyDown sets and KeyUp clears, so a held key
		/// toggles only once.
		/// </summary>
		private static bool g_lightSW;

		private static bool g_lightSWPush;

		private static bool g_lowbeam;

		private static bool g_lowbeamPush;

		private static bool g_RegenerationOpen;

		private static bool g_RegenerationOpenPush;

		private static bool g_panelLight;

		private static bool g_panelLightPush;

		/// <summary>
		/// Each one-shot sound is built with a sound slot index, started by a handler and driven
		/// every frame by Run(p_sound) in Elapse.
		/// </summary>
		private static CAtsSound g_light_on_sound = new CAtsSound(107);

		private static CAtsSound g_light_off_sound = new CAtsSound(108);

		private static CAtsSound g_highbeam_sound = new CAtsSound(109);

		private static CAtsSound g_lowbeam_sound = new CAtsSound(110);

		/// <summary>
		/// Separate generator used only by SetBrake for the 40% chance of the brief service-notch
		/// display.
		/// </summary>
		private static Random g_rand_dev_h = new Random();

		/// <summary>
		/// True after DoorClose and false after DoorOpen; when false, Elapse forces the reverser
		/// output to 0 and keeps the breaker sound from firing.
		/// </summary>
		private static bool g_pilotlamp;

		private static CAtsSound g_SrdrOn = new CAtsSound(95);

		private static CAtsSound g_SrdrOff = new CAtsSound(96);

		private static CAtsSound g_DSrelayOn = new CAtsSound(97);

		private static CAtsSound g_DSrelayOff = new CAtsSound(98);

		/// <summary>
		/// Slip term: iq times this is added to speed when powering and subtracted when braking to
		/// give inv_speed.
		/// </summary>
		private static float SLIP_VELOCITY_COEFFICIENT = 0.0082f;

		private const int MAX_VOLTAGE = 1700;

		private const int MIN_VOLTAGE = 1310;

		private const int MAX_V_BASE = 1620;

		private const int MIN_V_BASE = 1380;

		private const int PROB_CHANGE_VOLTAGE = 30;

		/// <summary>
		/// No-load brake current at the current speed, nonzero only while Current is negative.
		/// </summary>
		private static float g_brkCurrent_zero;

		/// <summary>
		/// Voltage demanded by the motor, clamped to 0..voltage so that mod_rate never exceeds 1.
		/// </summary>
		private static float motor_voltage;

		/// <summary>
		/// No-load powering current looked up at 10x, 2x and 1x the vehicle speed; the last entry
		/// is the real-speed value.
		/// </summary>
		private static float[] g_current0_a = new float[3];

		/// <summary>
		/// Latched power notch, kept at its last value while current is still flowing after
		/// notching off.
		/// </summary>
		private static int currentNotch_a;

		/// <summary>
		/// Time spent with positive current, reset when braking or coasting; gates the step-down of
		/// pulse_mode.
		/// </summary>
		private static int acceltime;

		private const float ACCEL_ON_A_TIME = 450f;

		private const float ACCEL_ON_W3P_TIME = 950f;

		/// <summary>
		/// Give w3ratio = 0.002 * acceltime - 0.9, which is 0 at 450 (ACCEL_ON_A_TIME) and 1 at 950
		/// (ACCEL_ON_W3P_TIME).
		/// </summary>
		private static float accel_on_w3ratio_cof_a;

		private static float accel_on_w3ratio_cof_b;

		private const float ACCEL_OFF_W3P_TIME = 500f;

		private const float ACCEL_OFF_A_TIME = 350f;

		/// <summary>
		/// iq thresholds for leaving the upper modes when the notch is off, scaled from the power
		/// jerk regulation in Load.
		/// </summary>
		private static float accel_off_w3p_iq;

		private static float accel_off_a_iq;

		/// <summary>
		/// Line in iq that is 0 at accel_off_a_iq and 1 at accel_off_w3p_iq.
		/// </summary>
		private static float accel_off_w3ratio_cof_a;

		private static float accel_off_w3ratio_cof_b;

		/// <summary>
		/// Time spent with negative current, reset when powering or coasting.
		/// </summary>
		private static int braketime;

		private const float BRAKE_ON_A_TIME = 50f;

		private const float BRAKE_ON_W3P_TIME = 750f;

		/// <summary>
		/// Give w3ratio = 0.0014285714 * braketime - 0.0714, which is 0 at 50 (BRAKE_ON_A_TIME) and
		/// 1 at 750 (BRAKE_ON_W3P_TIME).
		/// </summary>
		private static float brake_on_w3ratio_cof_a;

		private static float brake_on_w3ratio_cof_b;

		private const float BRAKE_OFF_W3P_TIME = 750f;

		private const float BRAKE_OFF_A_TIME = 50f;

		/// <summary>
		/// Brake-side iq thresholds scaled from the brake jerk regulation in Load.
		/// </summary>
		private static float brake_off_w3p_iq;

		private static float brake_off_a_iq;

		private static float brake_off_w3ratio_cof_a;

		private static float brake_off_w3ratio_cof_b;

		/// <summary>
		/// Vehicle speed corrected by the slip term, always non-negative; it drives the pitch of
		/// most voices and several fade curves.
		/// </summary>
		private static float inv_speed;

		private const int LARGE_GEAR = 85;

		private const int SMALL_GEAR = 14;

		private const int WHEEL_D = 820;

		private static float inv_freq;

		/// <summary>
		/// motor_voltage / voltage, in 0..1; reaching exactly 1 is what several mode and voice
		/// conditions test for.
		/// </summary>
		private static float mod_rate;

		/// <summary>
		/// Time after DoorOpen before the chimes start.
		/// </summary>
		private static int DOOR_OPEN_TIME = 2900;

		private static CAtsSound g_chokuyobiApply = new CAtsSound(227);

		private static CAtsSound g_chokuyobiRelease = new CAtsSound(228);

		private static CAtsSound g_chokuyobiReleaseStop = new CAtsSound(229);

		private static CAtsSound g_chokuyobiON = new CAtsSound(223);

		private static CAtsSound g_chokuyobiOFF = new CAtsSound(224);

		private static bool g_chokuyobi = false;

		private static bool g_chokuyobiPush = false;

		/// <summary>
		/// Current pulse mode: 1, 2, 9 and 99 in powering, 100 when coasting, 101, 102, 109, 199
		/// and 200 in braking; written to p_panel[34] each frame.
		/// </summary>
		private static int pulse_mode;

		private static bool g_doorSW = false;

		/// <summary>
		/// Three looped chimes that are started and stopped together; element 0 stands for the
		/// state of all three.
		/// </summary>
		private static CAtsSoundLoop[] g_moudourin = new CAtsSoundLoop[3]
		{
			new CAtsSoundLoop(31),
			new CAtsSoundLoop(32),
			new CAtsSoundLoop(33)
		};

		private static int g_doorOpenTmr;

		/// <summary>
		/// Null when creation fails in Load, in which case pausing and CommitChanges are skipped.
		/// </summary>
		private static XAudio2 pXAudio2;

		private static MasteringVoice pMasteringVoice;

		/// <summary>
		/// Base frequency and voltage pairs: the a pair is used when powering and the b pair when
		/// braking.
		/// </summary>
		private const float f_base_a = 59.7f;

		private const float f_base_b = 64f;

		private const float v_base_a = 1479f;

		private const float v_base_b = 1424f;

		/// <summary>
		/// Voices 0..57 load the wav of the same number and voice 58 loads 99.wav.
		/// </summary>
		private const int NUM_OF_MOTOR_NOISE = 59;

		/// <summary>
		/// Table loaded from Pressure.csv that maps a pressure to a gauge value by interpolation.
		/// </summary>
		private static List<CURRENT_SET> vcsPressure = new List<CURRENT_SET>();

		/// <summary>
		/// True when PanelModify.txt exists beside the module; enables the cfgType and cfgValue
		/// override of two gauges and the four digit outputs.
		/// </summary>
		private static bool g_Panelmodify = false;

		/// <summary>
		/// Incremented once per Elapse; the resulting OperationID tags every voice change of that
		/// frame and is passed to CommitChanges, so the frame's changes apply together.
		/// </summary>
		private static int OperationSetCounter = 0;

		private static int OperationID = 0;

		private static bool g_moving;

		/// <summary>
		/// Load scale for the voices: a is used while powering and b while braking, and the other
		/// one is 0 in each case.
		/// </summary>
		private static float volume_ratio_a;

		private static float volume_ratio_b;

		/// <summary>
		/// Mode thresholds in mod_rate units, taken from speeds through mod_rateA or mod_rateB;
		/// B_to200 is compared with inv_speed directly.
		/// </summary>
		private static float A_to9P = mod_rateA(33.4f);

		private static float A_toW3P = mod_rateA(40f);

		private static float B_to9P = mod_rateB(42f);

		private static float B_toA = mod_rateB(31.4f);

		private static float B_to200 = 2.1f;

		/// <summary>
		/// Crossfade position between the W3P and 1P voices, clamped to 0..1; w3ratio1 and w3ratio3
		/// are the gains derived from it.
		/// </summary>
		private static float w3ratio;

		private static float w3ratio3;

		private static float w3ratio1;

		private static CSourceVoice[] motornoise = new CSourceVoice[NUM_OF_MOTOR_NOISE];

		/// <summary>
		/// Each time field grows by deltaT while its mode is active and below that mode's
		/// threshold, is held at 100 once the threshold is passed, and is 0 in any other mode; each
		/// vol field is min(1, time/100).
		/// </summary>
		private static float g_A_Atime;

		private static float g_A_Avol;

		private static float g_A_9Ptime;

		private static float g_A_9Pvol;

		private static float g_A_W3Ptime;

		private static float g_A_W3Pvol;

		private static float g_A_1Ptime;

		private static float g_A_1Pvol;

		private static float g_B_Atime;

		private static float g_B_Avol;

		private static float g_B_9Ptime;

		private static float g_B_9Pvol;

		private static float g_B_W3Ptime;

		private static float g_B_W3Pvol;

		private static float g_B_1Ptime;

		private static float g_B_1Pvol;

		/// <summary>
		/// Panel flags shown on p_panel[41]: a follows pulse_mode 1, b latches when stopping under
		/// brake and is cleared by SetBrake(0) or SetReverser(0).
		/// </summary>
		private static bool g_zenyu_a;

		private static bool g_zenyu_b;

		/// <summary>
		/// Brake step shown on p_panel[30]; it shows the service maximum while g_bStepTmr is 50 or
		/// less.
		/// </summary>
		private static int g_bStep;

		private static int g_bStepTmr;

		/// <summary>
		/// Cars / 2 with integer division, so 5 cars gives 2; scales the voltage drop.
		/// </summary>
		private static int g_nMotorCars;

		private static CAtsSound g_shock0 = new CAtsSound(200);

		private static CAtsSound g_breakerON = new CAtsSound(211);

		private static bool g_breaker = false;

		/// <summary>
		/// Set from the Optional value of beacon type 8300.
		/// </summary>
		private static double g_firstLoc;

		/// <summary>
		/// Last three digits of the Optional value of beacon type 100, so 12345 gives 345.
		/// </summary>
		private static int g_trainNo;

		private static StdOut STD;

		/// <summary>
		/// Panel-modify selector cycled 0, 1, 2 by key S: 1 overrides p_panel[130], 2 overrides
		/// p_panel[133], 0 shows blank digits.
		/// </summary>
		private static int cfgType = 0;

		private static int cfgValue = 0;

		/// <summary>
		/// Reads configuration relative to the assembly folder, builds the audio graph and derives
		/// the coefficients Elapse depends on; it must run before the first Elapse.
		/// </summary>
		public static void Load()
		{
			g_module_dir = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			DetailManager.GetInstance().atsLoad(g_module_dir);
			// Must run before the jerk-regulation getters below, which read the parameters it
			// loads.
			CInvCurrent.GetInstance().SetParam(g_module_dir + "\\Notch\\Notch.txt");
			// The log is overwritten on every Load (append false) and records each XAudio2 step
			// and any exception text.
			using (StreamWriter streamWriter = new StreamWriter(g_module_dir + "\\XAudio2初期化ログ.txt", append: false, Encoding.GetEncoding("UTF-8")))
			{
				DateTime now = DateTime.Now;
				streamWriter.WriteLine(now.ToString("yyyy年MM月dd日HH時mm分ss秒fff") + "\nXAudio2初期化開始");
				// On failure the engine is disposed and left null, and the rest of audio setup is
				// skipped.
				try
				{
					pXAudio2 = new XAudio2(XAudio2Flags.None, ProcessorSpecifier.DefaultProcessor);
				}
				catch (XAudio2Exception ex)
				{
					streamWriter.WriteLine("XAudio2作成失敗\nエラー:" + ex.ToString());
					if (pXAudio2 != null)
					{
						pXAudio2.Dispose();
					}
					pXAudio2 = null;
				}
				if (pXAudio2 != null)
				{
					streamWriter.WriteLine("XAudio2作成成功");
					// A failed mastering voice also disposes the engine, so both end up null
					// together.
					try
					{
						pMasteringVoice = new MasteringVoice(pXAudio2);
					}
					catch (XAudio2Exception ex2)
					{
						streamWriter.WriteLine("マスターボイスの作成失敗\nエラー:" + ex2.ToString());
						if (pMasteringVoice != null)
						{
							pMasteringVoice.Dispose();
						}
						pMasteringVoice = null;
						if (pXAudio2 != null)
						{
							pXAudio2.Dispose();
						}
						pXAudio2 = null;
					}
					// The motor-noise voices are created only when both audio objects exist.
					if (pXAudio2 != null && pMasteringVoice != null)
					{
						streamWriter.WriteLine("マスターボイスの作成成功");
						string motorNoiseDir = g_module_dir + "\\MotorNoise";
						motornoise[0] = new CSourceVoice(pXAudio2, streamWriter, motorNoiseDir + "\\0.wav");
						// Indices 1..57 map to files named by the index, and the last slot (58) is
						// loaded from 99.wav.
						for (int i = 1; i < motornoise.Length; i++)
						{
							if (i < 58)
							{
								motornoise[i] = new CSourceVoice(pXAudio2, streamWriter, motorNoiseDir + "\\" + i + ".wav");
							}
							else if (i == 58)
							{
								motornoise[i] = new CSourceVoice(pXAudio2, streamWriter, motorNoiseDir + "\\99.wav");
							}
						}
						now = DateTime.Now;
						streamWriter.WriteLine(now.ToString("yyyy年MM月dd日HH時mm分ss秒fff") + "\nXAudio2初期化完了\n");
					}
				}
				streamWriter.Close();
			}
			g_Panelmodify = false;
			// Presence of the file alone enables panel-modify mode; its content is not read here.
			if (File.Exists(g_module_dir + "\\PanelModify.txt"))
			{
				g_Panelmodify = true;
			}
			CURRENT_SET.makeTableFromCsv(g_module_dir + "\\NeedleTable\\Pressure.csv", vcsPressure, 1, "UTF-8");
			int random = g_rand_dev.Next();
			// Start v_base between 1400 and 1599, inside MIN_V_BASE..MAX_V_BASE.
			v_base = 1400 + random % 200;
			RealAmp = 0f;
			voltage = (int)v_base;
			// Starting at 500 or more makes the first Elapse recompute voltage at once.
			time500 = 500 + random;
			random = g_rand_dev.Next();
			g_tmr = 0;
			g_lightSW = false;
			g_lowbeam = false;
			g_RegenerationOpen = false;
			g_brkCurrent_zero = 0f;
			g_firstLoc = 0.0;
			inv_freq = 0f;
			volume_ratio_a = 0f;
			volume_ratio_b = 0f;
			// With a jerk regulation of 100 these give 50 and 35.
			accel_off_w3p_iq = 0.5f * CInvCurrent.GetInstance().getPowerJerkRegulation_Down();
			accel_off_a_iq = 0.35000002f * CInvCurrent.GetInstance().getPowerJerkRegulation_Down();
			accel_on_w3ratio_cof_a = 0.002f;
			accel_on_w3ratio_cof_b = -0.9000001f;
			// Solve the line through (accel_off_a_iq, 0) and (accel_off_w3p_iq, 1); with 35 and
			// 50, cof_a = 1/15 and cof_b = -35/15, so iq = 35 gives 0 and iq = 50 gives 1.
			accel_off_w3ratio_cof_a = 1f / (accel_off_w3p_iq - accel_off_a_iq);
			accel_off_w3ratio_cof_b = 1f / (accel_off_a_iq - accel_off_w3p_iq) * accel_off_w3p_iq + 1f;
			brake_on_w3ratio_cof_a = 0.0014285714f;
			brake_on_w3ratio_cof_b = -0.07142854f;
			// With a brake jerk regulation of 100 these give 75 and 5, and the line below is 0 at
			// iq = 5 and 1 at iq = 75.
			brake_off_w3p_iq = 0.75000006f * CInvCurrent.GetInstance().getBrakeJerkRegulation_Down();
			brake_off_a_iq = 0.05f * CInvCurrent.GetInstance().getBrakeJerkRegulation_Down();
			brake_off_w3ratio_cof_a = 1f / (brake_off_w3p_iq - brake_off_a_iq);
			brake_off_w3ratio_cof_b = 1f / (brake_off_a_iq - brake_off_w3p_iq) * brake_off_w3p_iq + 1f;
			// Messages from StdOut are routed to CheckStdOut for as long as the plugin is loaded.
			STD = new StdOut();
			STD.ReceiveMessage += CheckStdOut;
		}

		/// <summary>
		/// Resets the voices before disposing the mastering voice and then the engine, and nulls
		/// both references.
		/// </summary>
		public static void Dispose()
		{
			DetailManager.GetInstance().atsDispose();
			foreach (CSourceVoice voice in motornoise)
			{
				if (voice != null)
				{
					voice.reset();
				}
			}
			if (pMasteringVoice != null)
			{
				pMasteringVoice.Dispose();
			}
			pMasteringVoice = null;
			if (pXAudio2 != null)
			{
				pXAudio2.Dispose();
			}
			pXAudio2 = null;
			STD.Dispose();
		}

		/// <summary>
		/// Calls DetailManager for its side effects but ignores its result.
		/// </summary>
		public static int GetPluginVersion()
		{
			DetailManager.GetInstance().atsGetPluginVersion();
			return ATS_VERSION;
		}

		/// <summary>
		/// The service maximum equals the number of brake notches and the emergency notch is one
		/// above it.
		/// </summary>
		public static void SetVehicleSpec(ATS_VEHICLESPEC vspec)
		{
			DetailManager.GetInstance().atsSetVehicleSpec(vspec);
			g_powerNotchCount = vspec.PowerNotches;
			g_svc_brk = vspec.BrakeNotches;
			g_emg_brk = vspec.BrakeNotches + 1;
			g_nMotorCars = vspec.Cars / 2;
		}

		/// <summary>
		/// A timer of 1000 makes p_panel[30] show g_brake from the first frame; the door state is
		/// set so that the chimes start once the door timer passes DOOR_OPEN_TIME, unless doors are
		/// closed first.
		/// </summary>
		public static void Initialize(int param)
		{
			DetailManager.GetInstance().atsInitialize(param);
			g_bStepTmr = 1000;
			g_doorSW = true;
			g_doorOpenTmr = DOOR_OPEN_TIME;
		}

		/// <summary>
		/// Runs once per frame: handle outputs, the current model, pulse mode, voltage, panel
		/// values, one-shot sounds and motor-noise volume and pitch, in that order, using state
		/// left by the previous frame.
		/// </summary>
		public unsafe static ATS_HANDLES Elapse(ATS_VEHICLESTATE vs, int* p_panel, int* p_sound)
		{
			// Undo the previous frame's StopEngine before any voice work.
			if (l_pause && pXAudio2 != null)
			{
				pXAudio2.StartEngine();
				l_pause = false;
			}
			if (Keyboard.IsKeyDown(Key.P))
			{
				l_pause = true;
			}
			// DetailManager gets the raw driver inputs; its returned handles are then adjusted
			// below.
			ATS_HANDLES result = DetailManager.GetInstance().atsElapse(vs, p_panel, p_sound, g_power, g_brake, g_reverser, true, true, true);
			// With doors not closed (pilot lamp off) the reverser output is neutral.
			if (g_pilotlamp)
			{
				result.Reverser = g_reverser;
			}
			else
			{
				result.Reverser = 0;
			}
			// A negative power notch below speed 15 with no brake also cuts the reverser.
			if (g_power < 0 && vs.Speed < 15f && result.Brake == 0)
			{
				result.Reverser = 0;
			}
			// With g_RegenerationOpen set, braking with no power cuts the reverser.
			if (g_RegenerationOpen && result.Power == 0 && result.Brake > 0)
			{
				result.Reverser = 0;
			}
			// While on, neutral handles cut the reverser and the brake is pushed past the
			// emergency notch, to g_emg_brk + 1 (10 with 8 brake notches).
			if (g_chokuyobi)
			{
				if (result.Brake == 0 && result.Power == 0)
				{
					result.Reverser = 0;
				}
				// During regeneration with no negative power the extra notches are added to the
				// existing brake; otherwise only brake notches below 6 are raised.
				if (vs.Current < 0f && result.Power >= 0)
				{
					result.Brake += g_emg_brk + 1;
				}
				else if (result.Brake < 6)
				{
					result.Brake = g_emg_brk + 1;
				}
				// Arms the release sequence and clears its timers so that it starts fresh when the
				// flag turns off.
				chokuyobi_state.first = true;
				chokuyobi_state.second = true;
				chokuyobiDefeatTime = 0;
				chokuyobiAfterApplyTime = 0;
				// During regeneration the display offset grows by 0.16 per time unit (3.2 for a
				// frame of 20) until BC plus offset reaches 320, and shrinks by any rise in real
				// BC so the displayed sum does not jump.
				if (vs.Current < 0f)
				{
					if (vs.BcPressure + bc_chokuyobi < 320f)
					{
						bc_chokuyobi += deltaT * 0.16f;
					}
					if (vs.BcPressure > bc_pre)
					{
						bc_chokuyobi -= vs.BcPressure - bc_pre;
					}
				}
			}
			else
			{
				// After switch-off, the timers count while displayed pressure is not falling and
				// real BC has fallen at least once; after 100 of equal-or-rising time the release
				// sound stops, and after 100 of strictly rising time the sequence ends with the
				// stop sound.
				if (chokuyobi_state.first)
				{
					if (vs.BcPressure + bc_chokuyobi >= bc_pre + bc_chokuyobi_pre && !chokuyobi_state.second)
					{
						chokuyobiDefeatTime += deltaT;
					}
					if (vs.BcPressure + bc_chokuyobi > bc_pre + bc_chokuyobi_pre && !chokuyobi_state.second)
					{
						chokuyobiAfterApplyTime += deltaT;
					}
					if (vs.BcPressure < bc_pre)
					{
						chokuyobi_state.second = false;
					}
					if (chokuyobiDefeatTime > 100)
					{
						g_chokuyobiRelease.Stop();
					}
					if (chokuyobiAfterApplyTime > 100)
					{
						chokuyobi_state.first = false;
						g_chokuyobiReleaseStop.Start();
					}
				}
				// When off, the offset decays by 0.1 per time unit.
				if (bc_chokuyobi > 0f)
				{
					bc_chokuyobi -= deltaT * 0.1f;
				}
			}
			// The offset never goes below 0, whichever branch reduced it.
			if (bc_chokuyobi < 0f)
			{
				bc_chokuyobi = 0f;
			}
			// Saved for the comparisons of the next frame.
			bc_pre = vs.BcPressure;
			bc_chokuyobi_pre = bc_chokuyobi;
			// The power output is always the plugin's own g_power, replacing the value from
			// DetailManager, and a negative notch with brake applied becomes 0.
			result.Power = g_power;
			if (g_power < 0 && result.Brake > 0)
			{
				result.Power = 0;
			}
			result.ConstantSpeed = 0;
			// On the first frame g_time is 0, so deltaT equals vs.Time.
			deltaT = vs.Time - g_time;
			if (vs.Current < 0f)
			{
				g_brkCurrent_zero = CInvCurrent.GetInstance().getBrakeNoLoadCurrent(vs.Speed);
			}
			else
			{
				g_brkCurrent_zero = 0f;
			}
			// Latched only when power is applied, or when power is 0 and current is no longer
			// positive, so the last notch is remembered while current decays.
			if (result.Power > 0 || (result.Power == 0 && vs.Current <= 0f))
			{
				currentNotch_a = result.Power;
			}
			// Map the vehicle notch onto the CInvCurrent notch table from the top: with 5 table
			// notches and 4 vehicle notches, notch 4 maps to 5 and notch 1 to 2.
			g_current0_a[0] = CInvCurrent.GetInstance().getPowerNoLoadCurrent(vs.Speed * 10f, CInvCurrent.GetInstance().getPowerNotchCount() - (g_powerNotchCount - currentNotch_a));
			g_current0_a[1] = CInvCurrent.GetInstance().getPowerNoLoadCurrent(vs.Speed * 2f, CInvCurrent.GetInstance().getPowerNotchCount() - (g_powerNotchCount - currentNotch_a));
			g_current0_a[2] = CInvCurrent.GetInstance().getPowerNoLoadCurrent(vs.Speed, CInvCurrent.GetInstance().getPowerNotchCount() - (g_powerNotchCount - currentNotch_a));
			float id;
			float iq;
			// Split current into an excitation part id and a torque part iq; when powering iq is
			// the measured current above no-load and may be negative.
			if (vs.Current > 0f)
			{
				switch (currentNotch_a)
				{
				// Low notches use the larger of the no-load current at a higher speed and a
				// fraction of the real-speed value: 10% for notch 1, 50% for notch 2.
				case 1:
					id = Math.Max(g_current0_a[0], g_current0_a[g_current0_a.Length - 1] * 0.1f);
					break;
				case 2:
					id = Math.Max(g_current0_a[1], g_current0_a[g_current0_a.Length - 1] * 0.5f);
					break;
				default:
					id = g_current0_a[g_current0_a.Length - 1];
					break;
				}
				iq = vs.Current - g_current0_a[g_current0_a.Length - 1];
			}
			else if (vs.Current < 0f)
			{
				// When braking, id is the brake no-load current and iq the remaining magnitude.
				id = g_brkCurrent_zero;
				iq = -vs.Current - g_brkCurrent_zero;
			}
			else
			{
				id = 0f;
				iq = 0f;
			}
			// For example id 30 and iq 40 give 50.
			RealAmp = (float)Math.Sqrt(id * id + iq * iq);
			// Slip raises the inverter speed when powering and lowers it when braking; speed 40
			// with iq 100 gives 40.82 when powering.
			if (vs.Current > 0f)
			{
				inv_speed = Math.Abs(vs.Speed + iq * SLIP_VELOCITY_COEFFICIENT);
			}
			else if (vs.Current < 0f)
			{
				inv_speed = Math.Abs(vs.Speed - iq * SLIP_VELOCITY_COEFFICIENT);
			}
			else
			{
				inv_speed = Math.Abs(vs.Speed);
			}
			inv_freq = spdToF(inv_speed);
			// The demanded voltage rises linearly with frequency to v_base at the base frequency
			// and is capped at the line voltage; at voltage 1500, a frequency of 30 gives 743.2
			// and so mod_rate 0.4955.
			if (vs.Current > 0f)
			{
				motor_voltage = clamp(inv_freq / f_base_a * v_base_a, 0f, voltage);
			}
			else if (vs.Current < 0f)
			{
				motor_voltage = clamp(inv_freq / f_base_b * v_base_b, 0f, voltage);
			}
			else
			{
				motor_voltage = 0f;
			}
			// The line voltage is never 0 here, since Load sets it from v_base and later updates
			// clamp it.
			mod_rate = motor_voltage / voltage;
			// Powering: the first three checks only raise the mode when mod_rate is low or iq
			// falls after notching off, with small hysteresis margins; the later checks lower it
			// only after acceltime passes its limits.
			if (vs.Current > 0f)
			{
				braketime = 0;
				acceltime += deltaT;
				if ((mod_rate < A_to9P - 0.05f && g_power > 0) || (g_power == 0 && iq < accel_off_a_iq))
				{
					if (pulse_mode < 99)
					{
						pulse_mode = 99;
					}
				}
				if ((mod_rate < A_toW3P - 0.02f && g_power > 0) || (g_power == 0 && iq < accel_off_a_iq))
				{
					if (pulse_mode < 9)
					{
						pulse_mode = 9;
					}
				}
				if ((mod_rate < 0.98f && g_power > 0) || (g_power == 0 && iq < accel_off_w3p_iq))
				{
					if (pulse_mode < 2)
					{
						pulse_mode = 2;
					}
				}
				// Entering from coasting (100) or braking leaves the mode above 99, so it is
				// capped to 99 and powering always begins in mode 99.
				if (pulse_mode > 99)
				{
					pulse_mode = 99;
				}
				if (mod_rate > A_to9P && pulse_mode > 9 && acceltime > ACCEL_ON_A_TIME && g_power > 0)
				{
					pulse_mode = 9;
				}
				if (mod_rate > A_toW3P && currentNotch_a >= 3 && pulse_mode > 2 && acceltime > ACCEL_ON_A_TIME && g_power > 0)
				{
					pulse_mode = 2;
				}
				// Mode 1 needs mod_rate exactly 1, notch 3 or higher, and acceltime over 950.
				if (mod_rate == 1f && currentNotch_a >= 3 && pulse_mode >= 1 && acceltime > ACCEL_ON_W3P_TIME && g_power > 0)
				{
					pulse_mode = 1;
				}
			}
			else if (vs.Current < 0f)
			{
				acceltime = 0;
				braketime += deltaT;
				if (mod_rate > B_toA + 0.05f && ((result.Brake != 0 || g_power < 0) && pulse_mode > 9))
				{
					pulse_mode = 9;
				}
				if (mod_rate > B_to9P + 0.02f && ((result.Brake != 0 || g_power < 0) && pulse_mode > 102 && braketime > BRAKE_ON_A_TIME))
				{
					pulse_mode = 102;
				}
				// Above a speed set by voltage the mode goes to 101; at voltage 1650 the limit is
				// 48.88 + 3 = 51.88.
				if (vs.Speed > fToSpd(f_base_b) * voltage / 1650f + 3f && ((result.Brake != 0 || g_power < 0) && pulse_mode > 101 && braketime > BRAKE_ON_W3P_TIME))
				{
					pulse_mode = 101;
				}
				if (mod_rate == 1f && braketime > BRAKE_ON_W3P_TIME && pulse_mode <= 101)
				{
					pulse_mode = 101;
				}
				if ((mod_rate < 1f || (result.Brake == 0 && g_power >= 0 && iq < brake_off_w3p_iq) || braketime < BRAKE_ON_W3P_TIME) && (pulse_mode < 102 && braketime > BRAKE_ON_A_TIME))
				{
					pulse_mode = 102;
				}
				if (mod_rate < B_to9P && pulse_mode < 109)
				{
					pulse_mode = 109;
				}
				if ((mod_rate < B_toA || (result.Brake == 0 && g_power >= 0 && iq < brake_off_a_iq) || braketime < BRAKE_ON_A_TIME) && pulse_mode < 199)
				{
					pulse_mode = 199;
				}
				// Below inv_speed 2.1 the final mode is 200 whatever was chosen above.
				if (inv_speed < B_to200)
				{
					pulse_mode = 200;
				}
			}
			else
			{
				// Coasting resets both timers, so the next powering or braking run starts its
				// timing from 0.
				pulse_mode = 100;
				acceltime = 0;
				braketime = 0;
			}
			p_panel[34] = pulse_mode;
			// When the accumulator reaches 500, v_base moves up 10 on 15 of 100 draws and down 10
			// on another 15; the voltage then drops by load when powering and rises when braking,
			// so v_base 1500, RealAmp 200, mod_rate 1 and 2 motor cars give 1400 when powering.
			if (time500 >= 500)
			{
				s_rand = g_rand_dev.Next();
				if (s_rand % 100 > 84)
				{
					v_base += 10f;
				}
				if (s_rand % 100 < 15)
				{
					v_base -= 10f;
				}
				if (v_base > MAX_V_BASE)
				{
					v_base = MAX_V_BASE;
				}
				else if (v_base < MIN_V_BASE)
				{
					v_base = MIN_V_BASE;
				}
				if (vs.Current > 0f)
				{
					voltage = (int)(v_base - RealAmp * mod_rate * g_nMotorCars / 4f);
				}
				else if (vs.Current < 0f)
				{
					voltage = (int)(v_base + RealAmp * mod_rate * g_nMotorCars / 4f);
				}
				else
				{
					voltage = (int)v_base;
				}
				if (voltage > MAX_VOLTAGE)
				{
					voltage = MAX_VOLTAGE;
				}
				else if (voltage < MIN_VOLTAGE)
				{
					voltage = MIN_VOLTAGE;
				}
				// Keep the remainder so that long frames do not lose time.
				time500 %= 500;
			}
			else if (time500 < 0)
			{
				time500 = 0;
			}
			g_zenyu_a = pulse_mode == 1;
			// Latches when a service (non-emergency) brake with the reverser set brings current
			// from negative last frame to exactly 0 below speed 10.
			if (result.Brake > 0 && result.Brake != g_emg_brk && g_reverser != 0 && vs.Speed < 10f && g_current_pre < 0f && vs.Current == 0f)
			{
				g_zenyu_b = true;
			}
			// The ammeter value is scaled by 4 and truncated, so 123.4 shows as 493.
			p_panel[26] = (int)(RealAmp * 4f);
			if (g_bStepTmr > 50)
			{
				g_bStep = g_brake;
			}
			else
			{
				g_bStep = g_svc_brk;
			}
			g_bStepTmr += deltaT;
			p_panel[30] = g_bStep;
			p_panel[232] = voltage;
			p_panel[42] = 1;
			p_panel[41] = ToInt(g_zenyu_a || g_zenyu_b);
			p_panel[43] = 1;
			// While p_panel[3] is 1, p_panel[68] shows 1 for the first 500 of each cycle and 2
			// after that, and the timer wraps near 1000; 0 clears both, and any other value shows
			// 2.
			if (p_panel[3] == 0)
			{
				p_panel[68] = 0;
				g_tmr = 0;
			}
			else if (p_panel[3] == 1 && g_tmr <= 500)
			{
				p_panel[68] = 1;
				g_tmr += deltaT;
			}
			else if (p_panel[3] == 1 && g_tmr > 500 && g_tmr < 1000)
			{
				p_panel[68] = 2;
				g_tmr += deltaT;
			}
			else
			{
				p_panel[68] = 2;
				g_tmr %= 1000;
			}
			// p_panel[135] lights for high beam and p_panel[136] for low beam, and both are dark
			// with the switch off.
			if (g_lightSW && !g_lowbeam)
			{
				p_panel[135] = 1;
				p_panel[136] = 0;
			}
			else if (g_lightSW && g_lowbeam)
			{
				p_panel[135] = 0;
				p_panel[136] = 1;
			}
			else
			{
				p_panel[135] = 0;
				p_panel[136] = 0;
			}
			// The BC gauge includes the display offset; both gauges map pressure through the CSV
			// table.
			p_panel[130] = (int)CURRENT_SET.interpolation(vs.BcPressure + bc_chokuyobi, vcsPressure);
			p_panel[133] = (int)CURRENT_SET.interpolation(vs.MrPressure, vcsPressure);
			p_panel[252] = ToInt(g_panelLight);
			// 10 is written to each digit slot when no setting is shown; otherwise the slots carry
			// the thousands, hundreds, tens and units of cfgValue, so 1234 gives 1, 2, 3, 4.
			if (!g_Panelmodify)
			{
				p_panel[220] = 10;
				p_panel[221] = 10;
				p_panel[222] = 10;
				p_panel[223] = 10;
			}
			else
			{
				switch (cfgType)
				{
				case 1:
					p_panel[130] = cfgValue;
					break;
				case 2:
					p_panel[133] = cfgValue;
					break;
				}
				// Negative cfgValue is raised to 0 after the gauge override above has been written
				// and before the digits are split.
				if (cfgValue < 0)
				{
					cfgValue = 0;
				}
				if (cfgType == 0)
				{
					p_panel[220] = 10;
					p_panel[221] = 10;
					p_panel[222] = 10;
					p_panel[223] = 10;
				}
				else
				{
					p_panel[220] = cfgValue / 1000 % 10;
					p_panel[221] = cfgValue / 100 % 10;
					p_panel[222] = cfgValue / 10 % 10;
					p_panel[223] = cfgValue % 10;
				}
			}
			// The shock sound fires on the frame current crosses its no-load value upward in
			// either direction of magnitude.
			if ((g_current_pre <= g_current0_a[g_current0_a.Length - 1] && vs.Current > g_current0_a[g_current0_a.Length - 1]) || (-g_current_pre <= g_brkCurrent_zero && -vs.Current > g_brkCurrent_zero))
			{
				g_shock0.Start();
			}
			// The breaker sound plays once per application and re-arms only after the latched
			// notch returns to 0.
			if (result.Power > 0 && result.Reverser != 0 && g_pilotlamp && !g_breaker)
			{
				g_breakerON.Start();
				g_breaker = true;
			}
			if (currentNotch_a == 0 && g_breaker)
			{
				g_breaker = false;
			}
			if (g_pilotlamp)
			{
				g_doorSW = false;
			}
			// The chimes start only once the door timer passes DOOR_OPEN_TIME and stop as soon as
			// the door switch is cleared.
			if (g_doorSW && g_doorOpenTmr > DOOR_OPEN_TIME && !g_moudourin[0].isRunning())
			{
				foreach (CAtsSoundLoop chime in g_moudourin)
				{
					chime.Start();
				}
			}
			if (!g_doorSW && g_moudourin[0].isRunning())
			{
				foreach (CAtsSoundLoop chime in g_moudourin)
				{
					chime.Stop();
				}
			}
			g_doorOpenTmr += deltaT;
			// Every sound must run each frame so that its state is written into p_sound, including
			// sounds that were not started this frame.
			g_light_on_sound.Run(p_sound);
			g_light_off_sound.Run(p_sound);
			g_highbeam_sound.Run(p_sound);
			g_lowbeam_sound.Run(p_sound);
			g_chokuyobiApply.Run(p_sound);
			g_chokuyobiRelease.Run(p_sound);
			g_chokuyobiReleaseStop.Run(p_sound);
			g_chokuyobiON.Run(p_sound);
			g_chokuyobiOFF.Run(p_sound);
			foreach (CAtsSoundLoop chime in g_moudourin)
			{
				chime.Run(p_sound);
			}
			g_shock0.Run(p_sound);
			g_breakerON.Run(p_sound);
			// All voice changes below carry this ID and are applied together by CommitChanges at
			// the end.
			OperationID = Interlocked.Increment(ref OperationSetCounter);
			// w3ratio follows time after notching on or braking, and iq after notching off, but
			// only in the W3P modes (2 or 102) with mod_rate at 1; otherwise it is 1.
			if (pulse_mode == 2 && mod_rate == 1f && g_power > 0)
			{
				w3ratio = accel_on_w3ratio_cof_a * acceltime + accel_on_w3ratio_cof_b;
			}
			else if (pulse_mode == 2 && mod_rate == 1f && g_power == 0)
			{
				w3ratio = accel_off_w3ratio_cof_a * iq + accel_off_w3ratio_cof_b;
			}
			else if (pulse_mode == 102 && mod_rate == 1f && (g_power < 0 || result.Brake > 0))
			{
				w3ratio = brake_on_w3ratio_cof_a * braketime + brake_on_w3ratio_cof_b;
			}
			else if (pulse_mode == 102 && mod_rate == 1f && g_power == 0 && result.Brake == 0)
			{
				w3ratio = brake_off_w3ratio_cof_a * iq + brake_off_w3ratio_cof_b;
			}
			else
			{
				w3ratio = 1f;
			}
			if (w3ratio > 1f)
			{
				w3ratio = 1f;
			}
			else if (w3ratio < 0f)
			{
				w3ratio = 0f;
			}
			// w3ratio1 rises from 0 to 1 as w3ratio goes from 0 to 0.5, and w3ratio3 falls from 1
			// to 0 as w3ratio goes from 0.5 to 1; at 0.25 the gains are 0.5 and 1, at 0.75 they
			// are 1 and 0.5.
			w3ratio1 = clamp(CURRENT_SET.slope(0f, 0f, 0.5f, 1f) * w3ratio, 0f, 1f);
			CURRENT_SET w3ratio3Line = CURRENT_SET.linear(0.5f, 1f, 1f, 0f);
			w3ratio3 = clamp(w3ratio3Line.first * w3ratio + w3ratio3Line.second, 0f, 1f);
			if (vs.Current > 0f)
			{
				// Full powering volume at iq 90, so iq 45 gives 0.5.
				volume_ratio_a = clamp(iq / 90f, 0f, 1f);
			}
			else
			{
				volume_ratio_a = 0f;
			}
			// The speed is floored at 10 for the lookup, and the divisor is at most 20, so braking
			// iq of 20 or more always gives full volume.
			float brakeCurrentMax = CInvCurrent.GetInstance().getBrakeCurrentMax(Math.Max(vs.Speed, 10f));
			if (vs.Current < 0f)
			{
				volume_ratio_b = clamp(iq / Math.Min(brakeCurrentMax - id, 20f), 0f, 1f);
			}
			else
			{
				volume_ratio_b = 0f;
			}
			// The fade timers below affect only the g_*vol fields; the voice volumes are computed
			// separately further down.
			if (pulse_mode == 99 && mod_rate < A_to9P)
			{
				g_A_Atime += deltaT;
			}
			else if (pulse_mode == 99)
			{
				g_A_Atime = 100f;
			}
			else
			{
				g_A_Atime = 0f;
			}
			g_A_Avol = Math.Min(1f, g_A_Atime / 100f);
			if (pulse_mode == 9 && mod_rate < A_toW3P)
			{
				g_A_9Ptime += deltaT;
			}
			else if (pulse_mode == 9)
			{
				g_A_9Ptime = 100f;
			}
			else
			{
				g_A_9Ptime = 0f;
			}
			g_A_9Pvol = Math.Min(1f, g_A_9Ptime / 100f);
			if (pulse_mode == 2 && mod_rate < 1f)
			{
				g_A_W3Ptime += deltaT;
			}
			else if (pulse_mode == 2)
			{
				g_A_W3Ptime = 100f;
			}
			else
			{
				g_A_W3Ptime = 0f;
			}
			g_A_W3Pvol = Math.Min(1f, g_A_W3Ptime / 100f);
			if (pulse_mode == 1)
			{
				g_A_1Ptime += deltaT;
			}
			else
			{
				g_A_1Ptime = 0f;
			}
			g_A_1Pvol = Math.Min(1f, g_A_1Ptime / 100f);
			if (pulse_mode == 199 && mod_rate < B_toA)
			{
				g_B_Atime += deltaT;
			}
			else if (pulse_mode == 199)
			{
				g_B_Atime = 100f;
			}
			else
			{
				g_B_Atime = 0f;
			}
			g_B_Avol = Math.Min(1f, g_B_Atime / 100f);
			if (pulse_mode == 109 && mod_rate < B_to9P)
			{
				g_B_9Ptime += deltaT;
			}
			else if (pulse_mode == 109)
			{
				g_B_9Ptime = 100f;
			}
			else
			{
				g_B_9Ptime = 0f;
			}
			g_B_9Pvol = Math.Min(1f, g_B_9Ptime / 100f);
			if (pulse_mode == 102 && mod_rate < 1f)
			{
				g_B_W3Ptime += deltaT;
			}
			else if (pulse_mode == 102)
			{
				g_B_W3Ptime = 100f;
			}
			else
			{
				g_B_W3Ptime = 0f;
			}
			g_B_W3Pvol = Math.Min(1f, g_B_W3Ptime / 100f);
			if (pulse_mode == 101)
			{
				g_B_1Ptime += deltaT;
			}
			else
			{
				g_B_1Ptime = 0f;
			}
			g_B_1Pvol = Math.Min(1f, g_B_1Ptime / 100f);
			// Voice 0 plays in mode 99, or when power and reverser are set but no current flows
			// yet.
			if (pulse_mode == 99 || (result.Power > 0 && result.Reverser != 0 && vs.Current == 0f))
			{
				motornoise[0].SetVolume(1f, OperationID);
			}
			else
			{
				motornoise[0].SetVolume(0f, OperationID);
			}
			// In the asynchronous modes 99 and 199, voices 1..36 are grouped into bands that fade
			// in and out along mod_rate at breakpoints converted from speeds; the quiet groups are
			// capped at 0.1 and 0.2, and each gain is scaled by the active load ratio.
			if (pulse_mode == 99 || pulse_mode == 199)
			{
				int[] lowVoices = new int[2] { 1, 13 };
				int[] lowQuietVoices = new int[7] { 5, 9, 17, 21, 25, 29, 33 };
				int[] midVoices = new int[3] { 2, 10, 14 };
				int[] midQuietVoices = new int[6] { 6, 18, 22, 26, 30, 34 };
				int[] highVoices = new int[9] { 3, 7, 11, 15, 19, 23, 27, 31, 35 };
				int[] topVoices = new int[9] { 4, 8, 12, 16, 20, 24, 28, 32, 36 };
				CURRENT_SET lowFadeOut = CURRENT_SET.linear(mod_rateA(4f), 1f, mod_rateA(7f), 0f);
				foreach (int i in lowVoices)
				{
					motornoise[i].SetVolume(clamp(lowFadeOut.first * mod_rate + lowFadeOut.second, 0f, 1f) * Math.Max(volume_ratio_a, volume_ratio_b), OperationID);
				}
				CURRENT_SET lowQuietFadeOut = CURRENT_SET.linear(mod_rateA(4f), 0.1f, mod_rateA(7f), 0f);
				foreach (int i in lowQuietVoices)
				{
					motornoise[i].SetVolume(clamp(lowQuietFadeOut.first * mod_rate + lowQuietFadeOut.second, 0f, 0.1f) * Math.Max(volume_ratio_a, volume_ratio_b), OperationID);
				}
				CURRENT_SET midFadeIn = CURRENT_SET.linear(mod_rateA(4f), 0f, mod_rateA(7f), 1f);
				CURRENT_SET midFadeOut = CURRENT_SET.linear(mod_rateA(19f), 1f, mod_rateA(20f), 0f);
				foreach (int i in midVoices)
				{
					motornoise[i].SetVolume(clamp(Math.Min(midFadeIn.first * mod_rate + midFadeIn.second, midFadeOut.first * mod_rate + midFadeOut.second), 0f, 1f) * Math.Max(volume_ratio_a, volume_ratio_b), OperationID);
				}
				CURRENT_SET midQuietFadeIn = CURRENT_SET.linear(mod_rateA(4f), 0f, mod_rateA(7f), 0.2f);
				CURRENT_SET midQuietFadeOut = CURRENT_SET.linear(mod_rateA(19f), 0.2f, mod_rateA(20f), 0f);
				foreach (int i in midQuietVoices)
				{
					motornoise[i].SetVolume(clamp(Math.Min(midQuietFadeIn.first * mod_rate + midQuietFadeIn.second, midQuietFadeOut.first * mod_rate + midQuietFadeOut.second), 0f, 0.2f) * Math.Max(volume_ratio_a, volume_ratio_b), OperationID);
				}
				CURRENT_SET highFadeIn = CURRENT_SET.linear(mod_rateA(10f), 0f, mod_rateA(19f), 1f);
				CURRENT_SET highFadeOut = CURRENT_SET.linear(mod_rateA(22.5f), 1f, mod_rateA(26f), 0f);
				foreach (int i in highVoices)
				{
					motornoise[i].SetVolume(clamp(Math.Min(highFadeIn.first * mod_rate + highFadeIn.second, highFadeOut.first * mod_rate + highFadeOut.second), 0f, 1f) * Math.Max(volume_ratio_a, volume_ratio_b), OperationID);
				}
				// The top group fades in while mod_rate is below 1 and, once it is at 1, fades out
				// with inv_speed between 70 and 80.
				if (mod_rate < 1f)
				{
					CURRENT_SET topFadeIn = CURRENT_SET.linear(mod_rateA(20f), 0f, mod_rateA(22.5f), 1f);
					foreach (int i in topVoices)
					{
						motornoise[i].SetVolume(clamp(topFadeIn.first * mod_rate + topFadeIn.second, 0f, 1f) * Math.Max(volume_ratio_a, volume_ratio_b), OperationID);
					}
				}
				else
				{
					CURRENT_SET topFadeOut = CURRENT_SET.linear(70f, 1f, 80f, 0f);
					foreach (int i in topVoices)
					{
						motornoise[i].SetVolume(clamp(topFadeOut.first * inv_speed + topFadeOut.second, 0f, 1f) * Math.Max(volume_ratio_a, volume_ratio_b), OperationID);
					}
				}
			}
			else
			{
				// Outside those modes all of voices 1..36 are silenced.
				for (int k = 1; k < 37; k++)
				{
					motornoise[k].SetVolume(0f, OperationID);
				}
			}
			// Voice 37 follows inv_speed by piecewise interpolation in mode 99 and by the larger
			// of two lines in modes 199 and 200, so it holds at 1 below speed 4.
			if (pulse_mode == 99)
			{
				List<CURRENT_SET> points = new List<CURRENT_SET>
				{
					new CURRENT_SET(0f, 0f),
					new CURRENT_SET(4f, 1f),
					new CURRENT_SET(7f, 0.1f),
					new CURRENT_SET(10f, 0f)
				};
				motornoise[37].SetVolume(clamp(CURRENT_SET.interpolation(inv_speed, points), 0f, 1f) * volume_ratio_a, OperationID);
			}
			else if (pulse_mode == 199 || pulse_mode == 200)
			{
				CURRENT_SET fadeOut = CURRENT_SET.linear(4f, 1f, 7f, 0.1f);
				CURRENT_SET fadeOutTail = CURRENT_SET.linear(7f, 0.1f, 10f, 0f);
				motornoise[37].SetVolume(clamp(Math.Max(fadeOut.first * inv_speed + fadeOut.second, fadeOutTail.first * inv_speed + fadeOutTail.second), 0f, 1f) * volume_ratio_b, OperationID);
			}
			else
			{
				motornoise[37].SetVolume(0f, OperationID);
			}
			if (pulse_mode == 99)
			{
				List<CURRENT_SET> points = new List<CURRENT_SET>
				{
					new CURRENT_SET(4f, 0f),
					new CURRENT_SET(7f, 0.2f),
					new CURRENT_SET(22.5f, 1f),
					new CURRENT_SET(26f, 0f)
				};
				motornoise[38].SetVolume(clamp(CURRENT_SET.interpolation(inv_speed, points), 0f, 1f) * volume_ratio_a, OperationID);
			}
			else if (pulse_mode == 199)
			{
				List<CURRENT_SET> points = new List<CURRENT_SET>
				{
					new CURRENT_SET(4f, 0f),
					new CURRENT_SET(7f, 0.2f),
					new CURRENT_SET(19f, 1f),
					new CURRENT_SET(26f, 0f)
				};
				motornoise[38].SetVolume(clamp(CURRENT_SET.interpolation(inv_speed, points), 0f, 1f) * volume_ratio_b, OperationID);
			}
			else
			{
				motornoise[38].SetVolume(0f, OperationID);
			}
			if (pulse_mode == 99)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(22.5f, 0f, 26f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(26f, 1f, 33.4f, 0.5f);
				motornoise[39].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_a, OperationID);
			}
			else if (pulse_mode == 199 || pulse_mode == 109)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(19f, 0f, 26f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(26f, 1f, 33.4f, 0.5f);
				motornoise[39].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_b, OperationID);
			}
			else
			{
				motornoise[39].SetVolume(0f, OperationID);
			}
			// Voice 40 is full in mode 9 and fades out across the start of mode 2.
			if (pulse_mode == 9)
			{
				motornoise[40].SetVolume(1f * volume_ratio_a, OperationID);
			}
			else if (pulse_mode == 2)
			{
				CURRENT_SET fadeOut = CURRENT_SET.linear(A_toW3P, 1f, mod_rateA(41f), 0f);
				motornoise[40].SetVolume(clamp(fadeOut.first * mod_rate + fadeOut.second, 0f, 1f) * volume_ratio_a, OperationID);
			}
			else
			{
				motornoise[40].SetVolume(0f, OperationID);
			}
			// In mode 2, voice 41 fades between the mode-2 threshold and full modulation once W3P
			// time has run or mod_rate is still low; otherwise, and in braking mode 102 at full
			// modulation, it fades with inv_speed and is scaled by w3ratio3.
			if (pulse_mode == 2 && ((acceltime > ACCEL_ON_W3P_TIME || mod_rate < mod_rateA(41.4f)) && currentNotch_a >= 3))
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(A_toW3P, 0f, mod_rateA(41f), 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(mod_rateA(41.4f), 1f, 1f, 0f);
				motornoise[41].SetVolume(clamp(Math.Min(fadeIn.first * mod_rate + fadeIn.second, fadeOut.first * mod_rate + fadeOut.second), 0f, 1f) * volume_ratio_a, OperationID);
			}
			else if (pulse_mode == 2)
			{
				CURRENT_SET fadeOut = CURRENT_SET.linear(70f, 1f, 80f, 0f);
				motornoise[41].SetVolume(clamp(fadeOut.first * inv_speed + fadeOut.second, 0f, 1f) * volume_ratio_a * w3ratio3, OperationID);
			}
			else if (pulse_mode == 102 && mod_rate == 1f)
			{
				CURRENT_SET fadeOut = CURRENT_SET.linear(70f, 1f, 80f, 0f);
				motornoise[41].SetVolume(clamp(fadeOut.first * inv_speed + fadeOut.second, 0f, 1f) * volume_ratio_b * w3ratio3, OperationID);
			}
			else
			{
				motornoise[41].SetVolume(0f, OperationID);
			}
			if (pulse_mode == 2 && mod_rate < 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(mod_rateA(41.4f), 0f, 1f, 1f);
				motornoise[42].SetVolume(clamp(fadeIn.first * mod_rate + fadeIn.second, 0f, 1f) * volume_ratio_a, OperationID);
			}
			else if ((pulse_mode == 1 || pulse_mode == 2) && mod_rate == 1f)
			{
				CURRENT_SET fadeOut = CURRENT_SET.linear(52f, 1f, 54f, 0f);
				motornoise[42].SetVolume(clamp(fadeOut.first * inv_speed + fadeOut.second, 0f, 1f) * volume_ratio_a * w3ratio1, OperationID);
			}
			else
			{
				motornoise[42].SetVolume(0f, OperationID);
			}
			// Voices 43..48 cover consecutive inv_speed bands at full modulation in modes 1 and 2,
			// with overlapping fades so that adjacent bands crossfade, all scaled by w3ratio1.
			if ((pulse_mode == 1 || pulse_mode == 2) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(47f, 0f, 52f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(57f, 1f, 60f, 0f);
				motornoise[43].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_a * w3ratio1, OperationID);
			}
			else
			{
				motornoise[43].SetVolume(0f, OperationID);
			}
			if ((pulse_mode == 1 || pulse_mode == 2) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(55f, 0f, 57f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(63f, 1f, 65f, 0f);
				motornoise[44].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_a * w3ratio1, OperationID);
			}
			else
			{
				motornoise[44].SetVolume(0f, OperationID);
			}
			if ((pulse_mode == 1 || pulse_mode == 2) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(63f, 0f, 65f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(65f, 1f, 73f, 0f);
				motornoise[45].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_a * w3ratio1, OperationID);
			}
			else
			{
				motornoise[45].SetVolume(0f, OperationID);
			}
			if ((pulse_mode == 1 || pulse_mode == 2) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(65f, 0f, 73f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(73f, 1f, 80f, 0f);
				motornoise[46].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_a * w3ratio1, OperationID);
			}
			else
			{
				motornoise[46].SetVolume(0f, OperationID);
			}
			if ((pulse_mode == 1 || pulse_mode == 2) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(73f, 0f, 80f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(80f, 1f, 92f, 0f);
				motornoise[47].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_a * w3ratio1, OperationID);
			}
			else
			{
				motornoise[47].SetVolume(0f, OperationID);
			}
			if ((pulse_mode == 1 || pulse_mode == 2) && mod_rate == 1f)
			{
				List<CURRENT_SET> points = new List<CURRENT_SET>
				{
					new CURRENT_SET(80f, 0f),
					new CURRENT_SET(92f, 1f),
					new CURRENT_SET(101f, 0.7f),
					new CURRENT_SET(160f, 0f)
				};
				motornoise[48].SetVolume(clamp(CURRENT_SET.interpolation(inv_speed, points), 0f, 1f) * volume_ratio_a * w3ratio1, OperationID);
			}
			else if ((pulse_mode == 101 || pulse_mode == 102) && mod_rate == 1f)
			{
				List<CURRENT_SET> points = new List<CURRENT_SET>
				{
					new CURRENT_SET(80f, 0f),
					new CURRENT_SET(92f, 1f),
					new CURRENT_SET(101f, 0.7f),
					new CURRENT_SET(105f, 0.2f),
					new CURRENT_SET(160f, 0f)
				};
				motornoise[48].SetVolume(clamp(CURRENT_SET.interpolation(inv_speed, points), 0f, 1f) * volume_ratio_b * w3ratio1, OperationID);
			}
			else
			{
				motornoise[48].SetVolume(0f, OperationID);
			}
			if ((pulse_mode == 1 || pulse_mode == 2) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(97f, 0f, 99f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(101f, 1f, 105f, 0f);
				motornoise[49].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_a * w3ratio1, OperationID);
			}
			else if ((pulse_mode == 101 || pulse_mode == 102) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(97f, 0f, 99f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(101f, 1f, 105f, 0f);
				motornoise[49].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_b * w3ratio1, OperationID);
			}
			else
			{
				motornoise[49].SetVolume(0f, OperationID);
			}
			// Voices 50..54 are the braking counterparts for modes 101 and 102 at full modulation,
			// over descending speed bands.
			if ((pulse_mode == 101 || pulse_mode == 102) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(73f, 0f, 80f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(80f, 1f, 92f, 0f);
				motornoise[50].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_b * w3ratio1, OperationID);
			}
			else
			{
				motornoise[50].SetVolume(0f, OperationID);
			}
			if ((pulse_mode == 101 || pulse_mode == 102) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(64f, 0f, 70f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(73f, 1f, 77f, 0f);
				motornoise[51].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_b * w3ratio1, OperationID);
			}
			else
			{
				motornoise[51].SetVolume(0f, OperationID);
			}
			if ((pulse_mode == 101 || pulse_mode == 102) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(57f, 0f, 62f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(68f, 1f, 70f, 0f);
				motornoise[52].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_b * w3ratio1, OperationID);
			}
			else
			{
				motornoise[52].SetVolume(0f, OperationID);
			}
			if ((pulse_mode == 101 || pulse_mode == 102) && mod_rate == 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(53f, 0f, 55f, 1f);
				CURRENT_SET fadeOut = CURRENT_SET.linear(62f, 1f, 64f, 0f);
				motornoise[53].SetVolume(clamp(Math.Min(fadeIn.first * inv_speed + fadeIn.second, fadeOut.first * inv_speed + fadeOut.second), 0f, 1f) * volume_ratio_b * w3ratio1, OperationID);
			}
			else
			{
				motornoise[53].SetVolume(0f, OperationID);
			}
			if ((pulse_mode == 101 || pulse_mode == 102) && mod_rate == 1f)
			{
				CURRENT_SET fadeOut = CURRENT_SET.linear(55f, 1f, 57f, 0f);
				motornoise[54].SetVolume(clamp(fadeOut.first * inv_speed + fadeOut.second, 0f, 1f) * volume_ratio_b * w3ratio1, OperationID);
			}
			else
			{
				motornoise[54].SetVolume(0f, OperationID);
			}
			// Voices 55..57 crossfade the braking modes 102 and 109 along mod_rate around B_to9P.
			if (pulse_mode == 102 && mod_rate < 1f)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(B_to9P, 0f, 1f, 1f);
				motornoise[55].SetVolume(clamp(fadeIn.first * mod_rate + fadeIn.second, 0f, 1f) * volume_ratio_b, OperationID);
			}
			else
			{
				motornoise[55].SetVolume(0f, OperationID);
			}
			if (pulse_mode == 102)
			{
				CURRENT_SET fadeOut = CURRENT_SET.linear(B_to9P, 1f, 1f, 0f);
				motornoise[56].SetVolume(clamp(fadeOut.first * mod_rate + fadeOut.second, 0f, 1f) * volume_ratio_b, OperationID);
			}
			else if (pulse_mode == 109)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(mod_rateB(40.9f), 0f, B_to9P, 1f);
				motornoise[56].SetVolume(clamp(fadeIn.first * mod_rate + fadeIn.second, 0f, 1f) * volume_ratio_b, OperationID);
			}
			else
			{
				motornoise[56].SetVolume(0f, OperationID);
			}
			if (pulse_mode == 109)
			{
				CURRENT_SET fadeOut = CURRENT_SET.linear(mod_rateB(40.9f), 1f, B_to9P, 0f);
				motornoise[57].SetVolume(clamp(fadeOut.first * mod_rate + fadeOut.second, 0f, 1f) * volume_ratio_b, OperationID);
			}
			else
			{
				motornoise[57].SetVolume(0f, OperationID);
			}
			// Voice 58 plays only in mode 200, starting at 0.5 at standstill and reaching 1 at
			// inv_speed 0.5.
			if (pulse_mode == 200)
			{
				CURRENT_SET fadeIn = CURRENT_SET.linear(0f, 0.5f, 0.5f, 1f);
				motornoise[58].SetVolume(clamp(fadeIn.first * inv_speed + fadeIn.second, 0f, 1f) * volume_ratio_b, OperationID);
			}
			else
			{
				motornoise[58].SetVolume(0f, OperationID);
			}
			// Voices 0..4 and 58 keep their recorded pitch; the groups 5..36 shift pitch along
			// lines from speed 0 to 33.4053, which are not clamped outside that range.
			motornoise[0].SetFrequencyRatio(1f, OperationID);
			motornoise[1].SetFrequencyRatio(1f, OperationID);
			motornoise[2].SetFrequencyRatio(1f, OperationID);
			motornoise[3].SetFrequencyRatio(1f, OperationID);
			motornoise[4].SetFrequencyRatio(1f, OperationID);
			CURRENT_SET pitch5to8 = CURRENT_SET.linear(0f, 0.98717946f, 33.4053f, 1.0100733f);
			for (int m = 5; m < 9; m++)
			{
				motornoise[m].SetFrequencyRatio(pitch5to8.first * inv_speed + pitch5to8.second, OperationID);
			}
			CURRENT_SET pitch9to12 = CURRENT_SET.linear(0f, 0.9677419f, 33.4053f, 1.030914f);
			for (int m = 9; m < 13; m++)
			{
				motornoise[m].SetFrequencyRatio(pitch9to12.first * inv_speed + pitch9to12.second, OperationID);
			}
			CURRENT_SET pitch13to16 = CURRENT_SET.linear(0f, 0.9447853f, 33.4053f, 1.0503944f);
			for (int m = 13; m < 17; m++)
			{
				motornoise[m].SetFrequencyRatio(pitch13to16.first * inv_speed + pitch13to16.second, OperationID);
			}
			CURRENT_SET pitch17to20 = CURRENT_SET.linear(0f, 0.906801f, 33.4053f, 1.0856423f);
			for (int m = 17; m < 21; m++)
			{
				motornoise[m].SetFrequencyRatio(pitch17to20.first * inv_speed + pitch17to20.second, OperationID);
			}
			CURRENT_SET pitch21to24 = CURRENT_SET.linear(0f, 1.0117316f, 33.4053f, 0.9906147f);
			for (int m = 21; m < 25; m++)
			{
				motornoise[m].SetFrequencyRatio(pitch21to24.first * inv_speed + pitch21to24.second, OperationID);
			}
			CURRENT_SET pitch25to28 = CURRENT_SET.linear(0f, 1.0155532f, 33.4053f, 0.9862142f);
			for (int m = 25; m < 29; m++)
			{
				motornoise[m].SetFrequencyRatio(pitch25to28.first * inv_speed + pitch25to28.second, OperationID);
			}
			CURRENT_SET pitch29to32 = CURRENT_SET.linear(0f, 1.0350456f, 33.4053f, 0.9731157f);
			for (int m = 29; m < 33; m++)
			{
				motornoise[m].SetFrequencyRatio(pitch29to32.first * inv_speed + pitch29to32.second, OperationID);
			}
			CURRENT_SET pitch33to36 = CURRENT_SET.linear(0f, 1.1197512f, 33.4053f, 0.88802487f);
			for (int m = 33; m < 37; m++)
			{
				motornoise[m].SetFrequencyRatio(pitch33to36.first * inv_speed + pitch33to36.second, OperationID);
			}
			// Voices 37..57 are pitched in proportion to inv_speed, so voice 37 plays at its
			// recorded pitch at 6.5.
			motornoise[37].SetFrequencyRatio(0.15384616f * inv_speed, OperationID);
			motornoise[38].SetFrequencyRatio(0.06279126f * inv_speed, OperationID);
			motornoise[39].SetFrequencyRatio(0.035266325f * inv_speed, OperationID);
			motornoise[40].SetFrequencyRatio(0.024813896f * inv_speed, OperationID);
			motornoise[41].SetFrequencyRatio(0.024813896f * inv_speed, OperationID);
			motornoise[42].SetFrequencyRatio(0.02004008f * inv_speed, OperationID);
			motornoise[43].SetFrequencyRatio(0.018181818f * inv_speed, OperationID);
			motornoise[44].SetFrequencyRatio(0.016051365f * inv_speed, OperationID);
			motornoise[45].SetFrequencyRatio(0.013642564f * inv_speed, OperationID);
			motornoise[46].SetFrequencyRatio(0.013642564f * inv_speed, OperationID);
			motornoise[47].SetFrequencyRatio(0.012370114f * inv_speed, OperationID);
			motornoise[48].SetFrequencyRatio(0.01074691f * inv_speed, OperationID);
			motornoise[49].SetFrequencyRatio(0.01001001f * inv_speed, OperationID);
			motornoise[50].SetFrequencyRatio(0.012746973f * inv_speed, OperationID);
			motornoise[51].SetFrequencyRatio(0.01369863f * inv_speed, OperationID);
			motornoise[52].SetFrequencyRatio(0.015503876f * inv_speed, OperationID);
			motornoise[53].SetFrequencyRatio(0.017301038f * inv_speed, OperationID);
			motornoise[54].SetFrequencyRatio(0.019960081f * inv_speed, OperationID);
			motornoise[55].SetFrequencyRatio(0.024231723f * inv_speed, OperationID);
			motornoise[56].SetFrequencyRatio(0.024231723f * inv_speed, OperationID);
			motornoise[57].SetFrequencyRatio(0.027700832f * inv_speed, OperationID);
			motornoise[58].SetFrequencyRatio(1f, OperationID);
			// Stopped before the commit while P is held; the next Elapse restarts it first.
			if (l_pause && pXAudio2 != null)
			{
				pXAudio2.StopEngine();
			}
			g_SrdrOn.Run(p_sound);
			g_SrdrOff.Run(p_sound);
			g_speedabs_pre = g_speedabs;
			g_speedabs = Math.Abs(vs.Speed);
			// The relay sounds fire on the frame that absolute speed crosses 5 upward or downward.
			if (g_speedabs_pre < 5f && g_speedabs >= 5f)
			{
				g_DSrelayOff.Start();
			}
			if (g_speedabs_pre >= 5f && g_speedabs < 5f)
			{
				g_DSrelayOn.Start();
			}
			g_DSrelayOn.Run(p_sound);
			g_DSrelayOff.Run(p_sound);
			if (pXAudio2 != null)
			{
				pXAudio2.CommitChanges(OperationID);
			}
			// Updated after all uses so that next frame's deltaT, time500 check and current
			// comparisons see this frame's values.
			time500 += deltaT;
			g_current_pre = vs.Current;
			g_time = vs.Time;
			return result;
		}

		/// <summary>
		/// Accepts any increase and any notch of 0 or below, but ignores a decrease to a lower
		/// positive notch: from 4, a request of 2 keeps 4 while 0 gives 0.
		/// </summary>
		public static void SetPower(int notch)
		{
			if (notch >= g_power)
			{
				g_power = notch;
			}
			else if (notch <= 0)
			{
				g_power = notch;
			}
		}

		public static void SetBrake(int notch)
		{
			// Releasing the brake clears the stop latch g_zenyu_b.
			if (notch == 0)
			{
				g_zenyu_b = false;
			}
			g_brake = notch;
			// On 40 of 100 draws the timer is reset, so p_panel[30] briefly shows the service
			// maximum before the new notch.
			if (g_rand_dev_h.Next() % 100 < 40)
			{
				g_bStepTmr = 0;
			}
		}

		public static void SetReverser(int pos)
		{
			// Moving to neutral also clears g_zenyu_b.
			if (pos == 0)
			{
				g_zenyu_b = false;
			}
			g_reverser = pos;
		}

		/// <summary>
		/// Each toggle fires once per press through its Push latch; Shift with C1 or C2 skips the
		/// whole handler.
		/// </summary>
		public static void KeyDown(int ats_key_code)
		{
			DetailManager.GetInstance().atsKeyDown(ats_key_code);
			switch (ats_key_code)
			{
			case ATS_KEY_C1:
				if ((Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
				{
					break;
				}
				if (!g_lightSWPush)
				{
					g_lightSWPush = true;
					g_lightSW = !g_lightSW;
					if (g_lightSW)
					{
						g_light_on_sound.Start();
					}
					else
					{
						g_light_off_sound.Start();
					}
				}
				// In panel-modify mode C1 raises and C2 lowers cfgValue by 10 (100 for type 5) on
				// every KeyDown, outside the latch, so key repeat keeps stepping it.
				if (!g_Panelmodify)
				{
					break;
				}
				switch (cfgType)
				{
				case 0:
					break;
				case 5:
					cfgValue += 100;
					break;
				default:
					cfgValue += 10;
					break;
				}
				break;
			case ATS_KEY_C2:
				if ((Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
				{
					break;
				}
				if (!g_lowbeamPush)
				{
					g_lowbeamPush = true;
					g_lowbeam = !g_lowbeam;
					if (g_lowbeam)
					{
						g_lowbeam_sound.Start();
					}
					else
					{
						g_highbeam_sound.Start();
					}
				}
				if (!g_Panelmodify)
				{
					break;
				}
				switch (cfgType)
				{
				case 0:
					break;
				case 5:
					cfgValue -= 100;
					break;
				default:
					cfgValue -= 10;
					break;
				}
				break;
			case ATS_KEY_E:
				if (g_RegenerationOpenPush)
				{
					break;
				}
				g_RegenerationOpenPush = true;
				g_RegenerationOpen = !g_RegenerationOpen;
				if (g_RegenerationOpen)
				{
					g_light_on_sound.Start();
				}
				else
				{
					g_light_off_sound.Start();
				}
				break;
			// Turning g_chokuyobi on swaps the release sound for the apply sound; turning it off
			// does the reverse, and Elapse then runs the release sequence.
			case ATS_KEY_F:
				if (g_chokuyobiPush)
				{
					break;
				}
				g_chokuyobiPush = true;
				g_chokuyobi = !g_chokuyobi;
				if (g_chokuyobi)
				{
					g_chokuyobiRelease.Stop();
					g_chokuyobiApply.Start();
					g_chokuyobiON.Start();
				}
				else
				{
					g_chokuyobiApply.Stop();
					g_chokuyobiRelease.Start();
					g_chokuyobiOFF.Start();
				}
				break;
			case ATS_KEY_I:
				if (g_panelLightPush)
				{
					break;
				}
				g_panelLightPush = true;
				g_panelLight = !g_panelLight;
				if (g_panelLight)
				{
					g_light_on_sound.Start();
				}
				else
				{
					g_light_off_sound.Start();
				}
				break;
			// Each press advances cfgType 0, 1, 2 and back to 0, and starts cfgValue again at 0.
			case ATS_KEY_S:
				if (g_Panelmodify)
				{
					cfgType++;
					if (cfgType > 2)
					{
						cfgType = 0;
					}
					cfgValue = 0;
				}
				break;
			case ATS_KEY_D:
			case ATS_KEY_G:
			case ATS_KEY_H:
				break;
			}
		}

		/// <summary>
		/// Clears the latch of the released key so that the next KeyDown toggles again.
		/// </summary>
		public static void KeyUp(int ats_key_code)
		{
			DetailManager.GetInstance().atsKeyUp(ats_key_code);
			switch (ats_key_code)
			{
			case ATS_KEY_C1:
				if (g_lightSWPush)
				{
					g_lightSWPush = false;
				}
				break;
			case ATS_KEY_C2:
				if (g_lowbeamPush)
				{
					g_lowbeamPush = false;
				}
				break;
			case ATS_KEY_E:
				if (g_RegenerationOpenPush)
				{
					g_RegenerationOpenPush = false;
				}
				break;
			case ATS_KEY_F:
				if (g_chokuyobiPush)
				{
					g_chokuyobiPush = false;
				}
				break;
			case ATS_KEY_I:
				if (g_panelLightPush)
				{
					g_panelLightPush = false;
				}
				break;
			case ATS_KEY_D:
			case ATS_KEY_G:
			case ATS_KEY_H:
				break;
			}
		}

		public static void HornBlow(int ats_horn)
		{
			DetailManager.GetInstance().atsHornBlow(ats_horn);
		}

		/// <summary>
		/// Clears the pilot lamp so that Elapse cuts the reverser, and restarts the door timer so
		/// that the chimes start after DOOR_OPEN_TIME.
		/// </summary>
		public static void DoorOpen()
		{
			DetailManager.GetInstance().atsDoorOpen();
			g_pilotlamp = false;
			g_SrdrOff.Start();
			g_doorSW = true;
			g_doorOpenTmr = 0;
		}

		/// <summary>
		/// Setting the pilot lamp also makes the next Elapse clear g_doorSW.
		/// </summary>
		public static void DoorClose()
		{
			DetailManager.GetInstance().atsDoorClose();
			g_pilotlamp = true;
			g_SrdrOn.Start();
			foreach (CAtsSoundLoop chime in g_moudourin)
			{
				chime.Stop();
			}
		}

		public static void SetSignal(int signal)
		{
			DetailManager.GetInstance().atsSetSignal(signal);
		}

		/// <summary>
		/// Beacon 100 gives the train number and beacon 8300 the first location; other types only
		/// reach DetailManager.
		/// </summary>
		public static void SetBeaconData(ATS_BEACONDATA beacon_data)
		{
			DetailManager.GetInstance().atsSetBeaconData(beacon_data);
			switch (beacon_data.Type)
			{
			case 100:
				g_trainNo = beacon_data.Optional % 1000;
				break;
			case 8300:
				g_firstLoc = beacon_data.Optional;
				break;
			}
		}

		/// <summary>
		/// spdToF and fToSpd are inverses, since their factors multiply to about 1.
		/// </summary>
		public static float spdToF(float speed)
		{
			return speed * 1.3093468f;
		}

		public static float fToSpd(float freq)
		{
			return freq * 0.7637397f;
		}

		/// <summary>
		/// Speed as a fraction of the speed at the powering base frequency, about 45.595, clamped
		/// to 0..1; 33.4 gives about 0.7325.
		/// </summary>
		public static float mod_rateA(float speed)
		{
			if (speed < 0f)
			{
				return 0f;
			}
			if (speed > fToSpd(f_base_a))
			{
				return 1f;
			}
			return speed / fToSpd(f_base_a);
		}

		/// <summary>
		/// Same for the braking base frequency, about 48.879; 42 gives about 0.8593.
		/// </summary>
		public static float mod_rateB(float speed)
		{
			if (speed < 0f)
			{
				return 0f;
			}
			if (speed > fToSpd(f_base_b))
			{
				return 1f;
			}
			return speed / fToSpd(f_base_b);
		}

		private static int ToInt(bool cond)
		{
			if (cond)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Checks min before max, so when min exceeds max any value below min returns min.
		/// </summary>
		private static T clamp<T>(T val, T min, T max) where T : IComparable
		{
			if (val.CompareTo(min) < 0)
			{
				return min;
			}
			if (val.CompareTo(max) > 0)
			{
				return max;
			}
			return val;
		}

		/// <summary>
		/// Only the door-switch message among those listed changes state, by clearing g_doorSW; the
		/// others match but do nothing, and any exception is discarded.
		/// </summary>
		private static void CheckStdOut(object sender, StdOut.StdOutRcvMessageEventArgs e)
		{
			try
			{
				switch (e.Message)
				{
				case "発車ベル: ON":
					break;
				case "車掌: 停止位置よし":
					break;
				case "車掌スイッチ: 開":
					break;
				case "車掌スイッチ: 閉":
					g_doorSW = false;
					break;
				case "側灯滅":
					break;
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
