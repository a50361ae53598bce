// Stand-in for SlimDX (SlimDX.XAudio2 and SlimDX.Multimedia), the DirectX audio API for Windows that no
// registry serves. It holds only the members that the plug-in calls. Nothing reaches a sound device: voices
// record their volume, frequency ratio and whether they play, the engine whether it is started. The wav's
// header is read for real. A test may set XAudio2.NoAudioDevice to make the engine fail to start, as on a
// machine with no sound device.
using System;
using System.IO;
using System.Text;

namespace SlimDX.Multimedia
{
    public class WaveFormat
    {
        public short Channels;
        public int SamplesPerSecond;
        public short BitsPerSample;
    }

    public class WaveStream : MemoryStream
    {
        public WaveFormat Format { get; private set; }

        public WaveStream(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (ReadId(reader) != "RIFF" || reader.ReadInt32() < 4 || ReadId(reader) != "WAVE")
                {
                    throw new InvalidDataException(path + " is not a RIFF WAVE file");
                }
                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string id = ReadId(reader);
                    int size = reader.ReadInt32();
                    byte[] chunk = reader.ReadBytes(size + size % 2);
                    if (id == "fmt " && size >= 16)
                    {
                        Format = new WaveFormat();
                        Format.Channels = BitConverter.ToInt16(chunk, 2);
                        Format.SamplesPerSecond = BitConverter.ToInt32(chunk, 4);
                        Format.BitsPerSample = BitConverter.ToInt16(chunk, 14);
                    }
                    else if (id == "data")
                    {
                        Write(chunk, 0, Math.Min(size, chunk.Length));
                    }
                }
            }
            if (Format == null || Length == 0)
            {
                throw new InvalidDataException(path + " has no fmt or data chunk");
            }
            Position = 0;
        }

        private static string ReadId(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
    }
}

namespace SlimDX.XAudio2
{
    using SlimDX.Multimedia;

    public enum XAudio2Flags { None }

    public enum ProcessorSpecifier { DefaultProcessor }

    public enum VoiceFlags { None }

    public class XAudio2Exception : Exception
    {
        public XAudio2Exception(string message) : base(message)
        {
        }
    }

    public class XAudio2 : IDisposable
    {
        public const int LoopInfinite = 255;

        public bool IsStarted { get; private set; }

        public static bool NoAudioDevice { get; set; }

        public XAudio2(XAudio2Flags flags, ProcessorSpecifier processor)
        {
            if (NoAudioDevice)
            {
                throw new XAudio2Exception("no audio device");
            }
            IsStarted = true;
        }

        public void StartEngine()
        {
            IsStarted = true;
        }

        public void StopEngine()
        {
            IsStarted = false;
        }

        /// <summary>
        /// CommitChanges does nothing here, and SetVolume and SetFrequencyRatio take effect at once
        /// whatever operationSet is. In XAudio2 a change made with a nonzero operation set waits
        /// until CommitChanges is called with that set.
        /// </summary>
        public void CommitChanges(int operationSet)
        {
        }

        public void Dispose()
        {
            IsStarted = false;
        }
    }

    public class MasteringVoice : IDisposable
    {
        public MasteringVoice(XAudio2 device)
        {
        }

        public void Dispose()
        {
        }
    }

    public class AudioBuffer
    {
        public Stream AudioData;
        public int AudioBytes;
        public int LoopCount;
    }

    public class SourceVoice : IDisposable
    {
        private readonly float m_maximumFrequencyRatio;
        private AudioBuffer m_buffer;

        public float Volume { get; private set; } = 1f;
        public float FrequencyRatio { get; private set; } = 1f;
        public bool IsPlaying { get; private set; }
        public bool IsDisposed { get; private set; }

        public SourceVoice(XAudio2 device, WaveFormat format, VoiceFlags flags, float maximumFrequencyRatio)
        {
            if (format.Channels <= 0 || format.SamplesPerSecond <= 0 || format.BitsPerSample <= 0 || maximumFrequencyRatio > 1024f)
            {
                throw new XAudio2Exception("invalid voice format");
            }
            m_maximumFrequencyRatio = maximumFrequencyRatio;
        }

        public void SubmitSourceBuffer(AudioBuffer buffer)
        {
            if (buffer.AudioData == null || buffer.AudioBytes <= 0)
            {
                throw new XAudio2Exception("empty audio buffer");
            }
            m_buffer = buffer;
        }

        public void Start()
        {
            IsPlaying = m_buffer != null;
        }

        public void Stop()
        {
            IsPlaying = false;
        }

        public void SetVolume(float volume, int operationSet)
        {
            Volume = volume;
        }

        public void SetFrequencyRatio(float ratio, int operationSet)
        {
            if (ratio < 1f / 1024f || ratio > m_maximumFrequencyRatio)
            {
                throw new XAudio2Exception("frequency ratio out of range: " + ratio);
            }
            FrequencyRatio = ratio;
        }

        public void Dispose()
        {
            IsPlaying = false;
            IsDisposed = true;
        }
    }
}
