/* A detail module for the tests: it answers the brake it was given plus one, and writes the handle positions it
   was given to panel 100 and the motor current to panel 101. */
typedef struct { int Brake, Power, Reverser, ConstantSpeed; } ATS_HANDLES;
typedef struct { double Location; float Speed; int Time; float Bc, Mr, Er, Bp, Sap, Current; } ATS_VEHICLESTATE;

static int power, brake, reverser;

int GetPluginVersion(void) { return VERSION; }
void SetPower(int notch) { power = notch; }
void SetBrake(int notch) { brake = notch; }
void SetReverser(int pos) { reverser = pos; }

ATS_HANDLES Elapse(ATS_VEHICLESTATE vs, int *panel, int *sound)
{
    ATS_HANDLES res = { brake + 1, power, reverser, 0 };
    panel[100] = power * 100 + brake * 10 + reverser;
    panel[101] = (int)vs.Current;
    return res;
}
