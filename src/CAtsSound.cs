/*
 * Drives one one-shot sound slot: Start or Stop sets a state, and each Run writes that state into
 * the sound array at the slot's index.
 */
namespace AtsPlugin
{
    class CAtsSound
    {
        private int m_index;
        private int m_state = Ats.ATS_SOUND_CONTINUE;

        public CAtsSound(int index)
        {
            m_index = index;
        }

        public void Start()
        {
            m_state = Ats.ATS_SOUND_PLAY;
        }

        public void Stop()
        {
            m_state = Ats.ATS_SOUND_STOP;
        }

        public unsafe void Run(int* p_sound)
        {
            p_sound[m_index] = m_state;
            // A play is sent for a single Run only; later Runs send continue until Start is called
            // again.
            if (m_state == Ats.ATS_SOUND_PLAY)
            {
                m_state = Ats.ATS_SOUND_CONTINUE;
            }
        }
    }
}
