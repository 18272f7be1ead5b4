using System;
using System.IO;
using NAudio.Wave;
using Xunit;

// The sticker register and the settings are shared static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lanriNor.Tests
{
    /// <summary>
    /// A temporary folder for one test, with WAV files made on demand.
    /// </summary>
    public sealed class TestFiles : IDisposable
    {
        public string Folder { get; private set; }

        public TestFiles()
        {
            Folder = Path.Combine(Path.GetTempPath(), "lanrinor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Path2(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>
        /// A 44.1 kHz stereo tone of the given whole seconds.
        /// </summary>
        public string Wav(string name, int seconds)
        {
            string file = Path2(name);
            WaveFormat format = new WaveFormat(44100, 16, 2);
            using (WaveFileWriter w = new WaveFileWriter(file, format))
            {
                for (int i = 0; i < 44100 * seconds; i++)
                {
                    short s = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 44100.0));
                    w.WriteSample(s / 32768f);
                    w.WriteSample(s / 32768f);
                }
            }
            return file;
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Folder, true);
            }
            catch
            {
            }
        }
    }
}
