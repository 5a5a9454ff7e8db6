// Stand-in for the Speech library's engine-specific controllers; SpeechController renders for all of them.
namespace Speech
{
    public class VOICEVOXController : SpeechController
    {
        public void SetPrePhoneme(float seconds) => Settings["PrePhoneme"] = seconds;
        public void SetPostPhoneme(float seconds) => Settings["PostPhoneme"] = seconds;
        public string Record(string text) => Render(text);
    }

    public class CoeFontController : SpeechController
    {
        public void SetKuten(float seconds) => Settings["Kuten"] = seconds;
        public void SetToten(float seconds) => Settings["Toten"] = seconds;
        public void SetAccessKey(string key) => Settings["AccessKey"] = key;
        public void SetAccessSecretKey(string key) => SecretKey = key;
        public void SetfontID(string fontID) => Settings["fontID"] = fontID;
        public string Record(string text) => Render(text);
    }

    public class CeVIOController : SpeechController
    {
        public void SetVoiceParam(string name, uint value) => Settings[name] = value;
    }

    public class CeVIO64Controller : SpeechController
    {
        public void SetVoiceParam(string name, uint value) => Settings[name] = value;
    }

    public class CeVIOAIController : SpeechController
    {
        public void SetVoiceParam(string name, uint value) => Settings[name] = value;
    }
}
