// Stand-in for the Speech engine-control library: the engines behind it are not rebuilt.
// Each voice renders a plain sine WAV from the settings it was given and prints them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Speech
{
    public interface ISpeechController : IDisposable
    {
        event EventHandler<EventArgs> Finished;
        void Activate();
        void Play(string text);
        void SetVolume(float value);
        void SetSpeed(float value);
        void SetPitch(float value);
        void SetPitchRange(float value);
    }

    public class SpeechEngineInfo
    {
        public string LibraryName { get; set; }
        public string EngineName { get; set; }
    }

    public class SpeechController : ISpeechController
    {
        protected readonly Dictionary<string, object> Settings = new Dictionary<string, object>();
        protected string SecretKey;
        private SpeechEngineInfo engine;

        public event EventHandler<EventArgs> Finished;

        public static SpeechEngineInfo[] GetAllSpeechEngine()
        {
            List<SpeechEngineInfo> engines = new List<SpeechEngineInfo>();
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "engines.txt")))
            {
                string[] names = line.Split(',');
                if (names.Length == 2 && !line.StartsWith("#"))
                {
                    engines.Add(new SpeechEngineInfo { LibraryName = names[0], EngineName = names[1] });
                }
            }
            return engines.ToArray();
        }

        public static ISpeechController GetInstance(string libraryName, string engineName)
        {
            foreach (SpeechEngineInfo info in GetAllSpeechEngine())
            {
                if (info.LibraryName == libraryName && info.EngineName == engineName)
                {
                    SpeechController controller = engineName switch
                    {
                        "VOICEVOX" => new VOICEVOXController(),
                        "CoeFont" => new CoeFontController(),
                        "CeVIO" => new CeVIOController(),
                        "CeVIO64" => new CeVIO64Controller(),
                        "CeVIO AI" => new CeVIOAIController(),
                        _ => new SpeechController()
                    };
                    controller.engine = info;
                    return controller;
                }
            }
            return null;
        }

        public void Activate()
        {
            Console.WriteLine("代替エンジン " + engine.EngineName + " の声 " + engine.LibraryName + " の準備ができました。");
        }

        public void Play(string text)
        {
            new SoundPlayer(-1).Play(Render(text));
            Finished?.Invoke(this, EventArgs.Empty);
        }

        public void SetVolume(float value) => Settings["Volume"] = value;
        public void SetSpeed(float value) => Settings["Speed"] = value;
        public void SetPitch(float value) => Settings["Pitch"] = value;
        public void SetPitchRange(float value) => Settings["PitchRange"] = value;

        public void Dispose()
        {
        }

        // One utterance: a 440 Hz x Pitch sine, 0.1 s a character, with the pauses the engine was given.
        protected string Render(string text)
        {
            StringBuilder line = new StringBuilder("代替エンジン " + engine.EngineName + " 声=" + engine.LibraryName + " 発話=" + text);
            foreach (KeyValuePair<string, object> setting in Settings)
            {
                line.Append(" " + setting.Key + "=" + setting.Value);
            }
            if (SecretKey != null)
            {
                line.Append(" Signature=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(SecretKey), Encoding.UTF8.GetBytes(text))));
            }
            Console.WriteLine(line);
            float gain = 0.5f * Setting("Volume", 1);
            float length = 0.1f / Setting("Speed", 1);
            List<ISampleProvider> parts = new List<ISampleProvider>();
            AddTone(parts, 0, 0, Setting("PrePhoneme", 0));
            foreach (char c in text)
            {
                AddTone(parts, 440 * Setting("Pitch", 1), gain, length);
                if (c == '。') AddTone(parts, 0, 0, Setting("Kuten", 0));
                if (c == '、') AddTone(parts, 0, 0, Setting("Toten", 0));
            }
            AddTone(parts, 0, 0, Setting("PostPhoneme", 0));
            string path = Path.Combine(Path.GetTempPath(), "PlayEngine.wav");
            WaveFileWriter.CreateWaveFile16(path, new ConcatenatingSampleProvider(parts));
            return path;
        }

        private float Setting(string name, float unset)
        {
            return Settings.TryGetValue(name, out object value) ? Convert.ToSingle(value) : unset;
        }

        // A length of 0 would make Take endless, so nothing is added for it.
        private static void AddTone(List<ISampleProvider> parts, float frequency, float gain, float seconds)
        {
            if (seconds > 0)
            {
                parts.Add(new SignalGenerator(24000, 1) { Frequency = frequency, Gain = gain }.Take(TimeSpan.FromSeconds(seconds)));
            }
        }
    }
}
