/*
 * Plays one wave file as an endless loop through an XAudio2 source voice, starting silent so that
 * volume and pitch are raised later through SetVolume and SetFrequencyRatio. If loading fails, the
 * error is logged and the object is left with no voice, so both setters then do nothing. reset
 * stops and releases the voice and the stream, and it can be called more than once.
 */
using System;
using System.IO;
using SlimDX.Multimedia;
using SlimDX.XAudio2;

namespace AtsPlugin
{
    // モーター音1つ分のループ再生するボイス
    class CSourceVoice
    {
        private const float MIN_FREQUENCY_RATIO = 1f / 1024f;
        private const float MAX_FREQUENCY_RATIO = 1024f;

        private WaveStream m_stream = null;
        private SourceVoice m_voice = null;

        public CSourceVoice(XAudio2 device, StreamWriter log, string fileName)
        {
            try
            {
                m_stream = new WaveStream(fileName);
                // The last argument is the highest frequency ratio the voice will accept, and it
                // matches the upper clamp in SetFrequencyRatio.
                m_voice = new SourceVoice(device, m_stream.Format, VoiceFlags.None, MAX_FREQUENCY_RATIO);
                AudioBuffer buffer = new AudioBuffer();
                buffer.AudioData = m_stream;
                buffer.AudioBytes = (int)m_stream.Length;
                buffer.LoopCount = XAudio2.LoopInfinite;
                m_voice.SubmitSourceBuffer(buffer);
                m_voice.SetVolume(0f, 0);
                m_voice.Start();
            }
            catch (Exception ex)
            {
                log.WriteLine(fileName + "の読み込み失敗\nエラー:" + ex.ToString());
                // Releases whatever was made before the failure, for example the stream when the
                // voice could not be created.
                reset();
            }
        }

        public void SetVolume(float volume, int operationSet)
        {
            if (m_voice != null)
            {
                m_voice.SetVolume(volume, operationSet);
            }
        }

        public void SetFrequencyRatio(float ratio, int operationSet)
        {
            if (m_voice != null)
            {
                // Clamps to the range 1/1024 to 1024, so 2000 becomes 1024 and 0 becomes 1/1024.
                m_voice.SetFrequencyRatio(Math.Min(Math.Max(ratio, MIN_FREQUENCY_RATIO), MAX_FREQUENCY_RATIO), operationSet);
            }
        }

        public void reset()
        {
            if (m_voice != null)
            {
                m_voice.Stop();
                m_voice.Dispose();
                m_voice = null;
            }
            if (m_stream != null)
            {
                m_stream.Dispose();
                m_stream = null;
            }
        }
    }
}
