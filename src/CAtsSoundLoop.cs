/*
 * Drives one looping sound slot: Start and Stop set a flag, and every Run writes either
 * play-looping or stop into the sound array at the slot's index.
 */
namespace AtsPlugin
{
    class CAtsSoundLoop
    {
        private int m_index;
        private bool m_running = false;

        public CAtsSoundLoop(int index)
        {
            m_index = index;
        }

        public void Start()
        {
            m_running = true;
        }

        public void Stop()
        {
            m_running = false;
        }

        public bool isRunning()
        {
            return m_running;
        }

        public unsafe void Run(int* p_sound)
        {
            p_sound[m_index] = m_running ? Ats.ATS_SOUND_PLAYLOOPING : Ats.ATS_SOUND_STOP;
        }
    }
}
