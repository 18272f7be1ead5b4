// Stand-in for the pen maker's A18 audio codec, which can't be had. Its "A18" audio is 16 kHz
// 16-bit mono PCM in a WAV container, so lengths, sizes and playback agree with each other.
using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace lanriNor
{
    public class A16Convertor
    {
        private const int c_Rate = 16000;
        private const int c_BytesPerSecond = c_Rate * 2;

        public static string Time2String(long seconds)
        {
            return String.Format("{0:D2}:{1:D2}:{2:D2}", seconds / 3600, (seconds % 3600) / 60, seconds % 60);
        }

        /// <summary>
        /// Seconds of A18 audio that this many bytes hold.
        /// </summary>
        public static long Size2length(long bytes)
        {
            return bytes / c_BytesPerSecond;
        }

        /// <summary>
        /// A pen file's path below the drive: "E:" + FullPath("100000y.a18") is the file at the root.
        /// </summary>
        public static string FullPath(string name)
        {
            return Path.DirectorySeparatorChar + name;
        }

        public static bool IsSupportedWavformat(string file)
        {
            try
            {
                using (WaveFileReader reader = new WaveFileReader(file))
                {
                    WaveFormatEncoding enc = reader.WaveFormat.Encoding;
                    return enc == WaveFormatEncoding.Pcm || enc == WaveFormatEncoding.IeeeFloat;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any readable WAV to the 16 kHz 16-bit mono WAV a book stores. Below 0 on failure.
        /// </summary>
        public static int Resample2Wav(string src, string dst)
        {
            return Resample(src, dst, c_Rate, false);
        }

        public static int ResampleMp3ToWav(string src, string dst)
        {
            return Resample(src, dst, c_Rate, true);
        }

        /// <summary>
        /// Writes the A18 file and returns its path.
        /// </summary>
        public static string Wav2A18(string wav, string a18File, int rate, bool morph)
        {
            if (Resample(wav, a18File, rate, false) < 0)
            {
                return null;
            }
            return a18File;
        }

        /// <summary>
        /// Names the A18 file after the sticker and a flag letter: "y" for a book that can morph,
        /// "n" otherwise.
        /// </summary>
        public static string Wav2A18(string wav, string sticker, string destFolder, int rate, bool morph)
        {
            string name = sticker + (morph ? "y" : "n") + ".a18";
            return Wav2A18(wav, destFolder + Path.DirectorySeparatorChar + name, rate, morph);
        }

        /// <summary>
        /// Writes the copy for the pen whose serial number is in serialFile; non-zero when there is
        /// no serial number to bind it to.
        /// </summary>
        public static int DRMFile(string src, string dst, string serialFile)
        {
            try
            {
                if (!File.Exists(serialFile) || String.IsNullOrWhiteSpace(File.ReadAllText(serialFile)))
                {
                    return -1;
                }
                File.Copy(src, dst, true);
                return 0;
            }
            catch
            {
                return -2;
            }
        }

        private static int Resample(string src, string dst, int rate, bool mp3)
        {
            try
            {
                using (WaveStream reader = mp3 ? (WaveStream)new Mp3FileReader(src) : new WaveFileReader(src))
                {
                    ISampleProvider samples = reader.ToSampleProvider();
                    if (samples.WaveFormat.Channels == 2)
                    {
                        samples = new StereoToMonoSampleProvider(samples);
                    }
                    else if (samples.WaveFormat.Channels != 1)
                    {
                        return -2;
                    }
                    if (samples.WaveFormat.SampleRate != rate)
                    {
                        samples = new WdlResamplingSampleProvider(samples, rate);
                    }
                    WaveFileWriter.CreateWaveFile(dst, new SampleToWaveProvider16(samples));
                }
                return 0;
            }
            catch
            {
                return -1;
            }
        }
    }

    public class A18Player
    {
        public delegate void CallBackFunc(object state);
        public event CallBackFunc OnFinished;
        public event CallBackFunc OnClosed;

        private WaveOutEvent m_Out;
        private WaveFileReader m_Reader;

        /// <summary>
        /// 0 when playing, -3 for a recording of zero length, -1 for a missing file, -2 when it
        /// can't be played.
        /// </summary>
        public int Start(string path)
        {
            Close();
            if (!File.Exists(path))
            {
                return -1;
            }
            if (GetFileLength(path) == 0)
            {
                return -3;
            }
            try
            {
                m_Reader = new WaveFileReader(path);
                m_Out = new WaveOutEvent();
                m_Out.PlaybackStopped += Out_PlaybackStopped;
                m_Out.Init(m_Reader);
                m_Out.Play();
            }
            catch
            {
                Close();
                return -2;
            }
            return 0;
        }

        private void Out_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            if (sender != m_Out)
            {
                return;
            }
            if (OnFinished != null)
            {
                OnFinished(this);
            }
            Close();
        }

        /// <summary>
        /// Stops playback; OnClosed is raised only when something was open.
        /// </summary>
        public void Close()
        {
            if (m_Out == null && m_Reader == null)
            {
                return;
            }
            WaveOutEvent output = m_Out;
            m_Out = null;
            if (output != null)
            {
                output.PlaybackStopped -= Out_PlaybackStopped;
                output.Dispose();
            }
            if (m_Reader != null)
            {
                m_Reader.Dispose();
                m_Reader = null;
            }
            if (OnClosed != null)
            {
                OnClosed(this);
            }
        }

        /// <summary>
        /// Whole seconds of audio in the file; 0 when it can't be read.
        /// </summary>
        public static int GetFileLength(string path)
        {
            try
            {
                using (WaveFileReader reader = new WaveFileReader(path))
                {
                    return (int)Math.Round(reader.TotalTime.TotalSeconds, 0, MidpointRounding.AwayFromZero);
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
