// Stand-in for the Speech library's sound player: no device is opened; it reads the WAV and reports what it would play.
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Speech
{
    public class SoundPlayer
    {
        private readonly int deviceNumber;
        private float volume = 1;

        public SoundPlayer(int deviceNumber)
        {
            this.deviceNumber = deviceNumber;
        }

        public void setVolume(float volume)
        {
            this.volume = volume;
        }

        public void Play(string filePath)
        {
            using (WaveFileReader reader = new WaveFileReader(filePath))
            {
                VolumeSampleProvider samples = new VolumeSampleProvider(reader.ToSampleProvider()) { Volume = volume };
                float[] buffer = new float[reader.WaveFormat.SampleRate];
                float peak = 0;
                int read;
                while ((read = samples.Read(buffer)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        peak = Math.Max(peak, Math.Abs(buffer[i]));
                    }
                }
                Console.WriteLine("代替サウンドデバイス " + deviceNumber + " で再生：" + reader.TotalTime.TotalSeconds.ToString("0.00") + " 秒、ピーク " + peak.ToString("0.00"));
            }
        }
    }
}
