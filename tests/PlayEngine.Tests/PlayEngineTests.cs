/*
 * Drives the built PlayEngine executable end to end. Each test writes JSON instruction files into
 * a temporary folder and starts PlayEngine with one path or command as its argument. Where needed,
 * it feeds further lines through the yukarinette process, which forwards each one over the pipe.
 * Run owns both processes and the folder, collects PlayEngine's standard output line by line, and
 * waits for PlayEngine to exit before the assertions read that output. The expected durations and
 * peaks follow from the rendering rule in SpeechController: 0.1 s per character divided by Speed,
 * and a gain of 0.5 × Volume. Send only works on a Run built with a yukarinette process, and Exit
 * only after Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The pipe's name and the Yukarinette process name are shared by every run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayEngine.Tests
{
    public class PlayEngineTests
    {
        /// <summary>
        /// The later Speed, Pitch and Accent keys repeat those Instruction writes, and the expected
        /// line shows the later values with Accent printed as PitchRange. Five characters at 0.1 s
        /// / 1.2 give 5 × 0.0833 ≈ 0.42 s. The peak 0.40 is gain 0.5 × Volume 0.8, with no further
        /// scaling at playback.
        /// </summary>
        [Fact]
        public void SpeaksTheFileGivenAtStartAndDeletesIt()
        {
            using (Run run = new Run(true))
            {
                string file = run.Instruction("a", "こんにちは", "紲星あかり", "A.I.VOICE", false, "\"Speed\": 1.2, \"Pitch\": 1.5, \"Accent\": 0.9");
                run.Start(file);
                run.Send("quit");
                Assert.Equal(0, run.Exit());
                Assert.Contains("代替エンジン A.I.VOICE の声 紲星あかり の準備ができました。", run.Output);
                Assert.Contains("声=紲星あかり 発話=こんにちは Volume=0.8 Speed=1.2 Pitch=1.5 PitchRange=0.9\n", run.Output);
                Assert.Contains("代替サウンドデバイス -1 で再生：0.42 秒、ピーク 0.40\n", run.Output);
                Assert.Contains("発話の終了を検知。", run.Output);
                Assert.False(File.Exists(file));
            }
        }

        /// <summary>
        /// With NoSettings true the expected line carries no settings, so even Speed 2.0 is
        /// dropped. Two characters at the default 0.1 s give 0.20 s, and the peak is the bare gain
        /// 0.50. The missing start path must not stop PlayEngine from reading the pipe afterwards.
        /// </summary>
        [Fact]
        public void PassesOverAMissingPathAndLeavesSettingsUnsetForNoSettings()
        {
            using (Run run = new Run(true))
            {
                run.Start(Path.Combine(run.Folder, "none.json"));
                run.Send(run.Instruction("b", "やあ", "紲星あかり", "A.I.VOICE", true, "\"Speed\": 2.0"));
                run.Send("quit");
                Assert.Equal(0, run.Exit());
                Assert.Contains("声=紲星あかり 発話=やあ\n", run.Output);
                Assert.Contains("代替サウンドデバイス -1 で再生：0.20 秒、ピーク 0.50\n", run.Output);
            }
        }

        /// <summary>
        /// The first file arrives as the start argument and the rest through the pipe, so the
        /// checked order spans both ways in.
        /// </summary>
        [Fact]
        public void SpeaksPipedPathsInTheOrderTheyCameAndKeepsAnUnchangedEngine()
        {
            using (Run run = new Run(true))
            {
                run.Start(run.Instruction("a", "一番", "紲星あかり", "A.I.VOICE", true, null));
                run.Send(run.Instruction("b", "二番", "ずんだもん", "VOICEVOX", true, null));
                run.Send(run.Instruction("c", "三番", "紲星あかり", "A.I.VOICE", true, null));
                run.Send(run.Instruction("d", "四番", "紲星あかり", "A.I.VOICE", true, null));
                run.Send("quit");
                Assert.Equal(0, run.Exit());
                // IndexOf finds each text's utterance line, and the output is passed as the
                // failure message so a wrong order shows what was printed.
                int first = run.Output.IndexOf("発話=一番");
                int second = run.Output.IndexOf("発話=二番");
                Assert.True(first >= 0 && first < second && second < run.Output.IndexOf("発話=三番"), run.Output);
                Assert.Contains("発話=四番", run.Output);
                // The fourth file names the third one's engine, which is kept.
                Assert.Equal(3, run.Output.Split("エンジンの切り替えを行います").Length - 1);
            }
        }

        /// <summary>
        /// No yukarinette process is needed here, because quit given as the start argument ends
        /// PlayEngine before any pipe is used.
        /// </summary>
        [Fact]
        public void QuitEndsTheLoopReleasesTheEngineAndExitsWithZero()
        {
            using (Run run = new Run(false))
            {
                run.Start("quit");
                Assert.Equal(0, run.Exit());
                Assert.Contains("終了コマンドを受信しました。\n", run.Output);
                Assert.Contains("エンジンの開放を実施\n", run.Output);
            }
        }

        /// <summary>
        /// Dispose of every earlier Run kills its yukarinette process, so none is running when
        /// PlayEngine starts here and it is expected to end with code 1.
        /// </summary>
        [Fact]
        public void EndsWithOneWhenNoYukarinetteRuns()
        {
            using (Run run = new Run(false))
            {
                run.Start(run.Instruction("a", "はい", "紲星あかり", "A.I.VOICE", true, null));
                Assert.Equal(1, run.Exit());
                Assert.Contains("ゆかりねっとが終了しました。タスクも終了します", run.Output);
            }
        }

        [Fact]
        public void NamesTheMissingEngineListsTheKnownOnesAndDeletesTheFile()
        {
            using (Run run = new Run(true))
            {
                string file = run.Instruction("a", "はい", "琴葉茜", "VOICEROID2", false, null);
                run.Start(file);
                run.Send("quit");
                Assert.Equal(0, run.Exit());
                Assert.Contains("VOICEROID2を初期化できません。\n", run.Output);
                // Skip(1) leaves out the first line of engines.txt; every later line is expected
                // in the list, as a bullet with its comma turned into a slash.
                foreach (string engine in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "engines.txt")).Skip(1))
                {
                    Assert.Contains("・" + engine.Replace(',', '/') + "\n", run.Output);
                }
                Assert.False(File.Exists(file));
            }
        }

        /// <summary>
        /// 1.10 s is the pre-pause 0.1 + five characters × 0.1 + the post-pause 0.5. The expected
        /// peak 0.32 is 0.5 × 0.8 × 0.8, one factor of 0.8 more than the 0.40 of the first test
        /// with the same Volume. The named soundDevice still shows as device -1.
        /// </summary>
        [Fact]
        public void VoicevoxRecordsWithItsSilencesAndPlaysAtVolume()
        {
            using (Run run = new Run(true))
            {
                run.Start(run.Instruction("a", "こんにちは", "ずんだもん", "VOICEVOX", false, "\"prePhoneme\": 0.1, \"postPhoneme\": 0.5, \"soundDevice\": \"Speakers\""));
                run.Send("quit");
                Assert.Equal(0, run.Exit());
                Assert.Contains("PrePhoneme=0.1 PostPhoneme=0.5\n", run.Output);
                Assert.Contains("代替サウンドデバイス -1 で再生：1.10 秒、ピーク 0.32\n", run.Output);
            }
        }

        /// <summary>
        /// NoSettings true does not drop VoiceParam entries; each entry except Name is expected as
        /// its own setting. A switch carries nothing over, so the third line shows only 元気=10 and
        /// not the 怒り of the first. The third expected line names a different engine from the one
        /// the third file gives.
        /// </summary>
        [Fact]
        public void CevioEnginesTakeEachVoiceParamButName()
        {
            using (Run run = new Run(true))
            {
                run.Start(run.Instruction("a", "一", "さとうささら", "CeVIO", true, "\"VoiceParam\": {\"Name\": \"さとうささら\", \"元気\": 50, \"怒り\": 20}"));
                run.Send(run.Instruction("b", "二", "小春六花", "CeVIO AI", true, "\"VoiceParam\": {\"嬉しい\": 70}"));
                run.Send(run.Instruction("c", "三", "すずきつづみ", "CeVIO", true, "\"VoiceParam\": {\"元気\": 10}"));
                run.Send("quit");
                Assert.Equal(0, run.Exit());
                Assert.Contains("代替エンジン CeVIO 声=さとうささら 発話=一 元気=50 怒り=20\n", run.Output);
                Assert.Contains("代替エンジン CeVIO AI 声=小春六花 発話=二 嬉しい=70\n", run.Output);
                Assert.Contains("代替エンジン CeVIO64 声=すずきつづみ 発話=三 元気=10\n", run.Output);
            }
        }

        [Fact]
        public void CoefontTakesItsPausesKeysAndFont()
        {
            using (Run run = new Run(true))
            {
                // Each character of the secret is XORed with the character of the key string at
                // its index modulo 7 and written as three decimal digits. The expected Signature
                // is an HMAC-SHA256 of the text under the plain secret, so PlayEngine must turn SK
                // back into it.
                string secret = string.Concat("secret".Select((c, i) => (c ^ "Shiorin"[i % 7]).ToString("000")));
                string signature = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes("secret"), Encoding.UTF8.GetBytes("あ。い、う")));
                run.Start(run.Instruction("a", "あ。い、う", "アリアル", "CoeFont", false, "\"VoiceParam\": {\"Kuten\": 0.5, \"Toten\": 0.2, \"SA\": \"access\", \"SK\": \"" + secret + "\", \"Voice\": \"font-1\"}"));
                run.Send("quit");
                Assert.Equal(0, run.Exit());
                // SA and Voice appear under the names the controller stores, AccessKey and fontID.
                // SK is never printed and shows only through the signature.
                Assert.Contains("Kuten=0.5 Toten=0.2 AccessKey=access fontID=font-1 Signature=" + signature + "\n", run.Output);
                // 1.20 s is five characters × 0.1 s plus the 0.5 pause after 。 and the 0.2 pause
                // after 、; the peak 0.32 matches the previous test's.
                Assert.Contains("代替サウンドデバイス -1 で再生：1.20 秒、ピーク 0.32\n", run.Output);
            }
        }
    }

    // Runs the built PlayEngine, and the Yukarinette stand-in when asked, as processes beside the tests.
    public sealed class Run : IDisposable
    {
        /// <summary>
        /// Each Run gets its own fresh temporary folder, which Dispose removes with everything in
        /// it.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process yukarinette;
        private Process playEngine;

        public Run(bool withYukarinette)
        {
            if (withYukarinette)
            {
                // Its standard input is the only way Send reaches PlayEngine. The process keeps
                // reading until Dispose kills it.
                yukarinette = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Yukarinette")) { RedirectStandardInput = true, RedirectStandardOutput = true });
            }
        }

        public string Output
        {
            // The output handler appends on another thread, so reading takes the same lock.
            get { lock (output) return output.ToString(); }
        }

        // Writes an instruction file with Volume 0.8 and gives its path.
        public string Instruction(string name, string text, string voice, string engine, bool noSettings, string more)
        {
            string path = Path.Combine(Folder, name + ".json");
            // Values are spliced in without escaping, so text and names must not hold quotes or
            // backslashes. more comes after the fixed keys, so a key given again there appears
            // later in the object.
            File.WriteAllText(path, "{\"NoSettings\": " + (noSettings ? "true" : "false") + ", \"Speed\": 1.0, \"Pitch\": 1.0, \"Accent\": 1.0, \"Volume\": 0.8, \"Text\": \"" + text
                + "\", \"Engine1\": \"" + voice + "\", \"Engine2\": \"" + engine + "\"" + (more == null ? "" : ", " + more) + "}");
            return path;
        }

        public void Start(string argument)
        {
            // The argument goes in as one list element, so a path with spaces stays whole.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PlayEngine"), new[] { argument }) { RedirectStandardOutput = true };
            playEngine = new Process { StartInfo = start };
            playEngine.OutputDataReceived += (object sender, DataReceivedEventArgs e) =>
            {
                if (e.Data != null)
                {
                    // Each line arrives without its ending, and null marks the end of the stream.
                    // The null is skipped, and the appended \n is what the assertions match on.
                    lock (output) output.Append(e.Data + "\n");
                }
            };
            playEngine.Start();
            playEngine.BeginOutputReadLine();
        }

        public void Send(string line)
        {
            // Each line written becomes one line that the yukarinette process sends over the pipe.
            yukarinette.StandardInput.WriteLine(line);
            yukarinette.StandardInput.Flush();
        }

        public int Exit()
        {
            // After 20 s PlayEngine is killed, so a hung run cannot stall the tests.
            if (!playEngine.WaitForExit(20000))
            {
                playEngine.Kill();
            }
            // The parameterless WaitForExit also waits until the redirected output has been read
            // to its end, so Output is complete before the assertions run.
            playEngine.WaitForExit();
            return playEngine.ExitCode;
        }

        public void Dispose()
        {
            // playEngine is null when Start was never called, and yukarinette is null when none
            // was asked for.
            foreach (Process process in new[] { playEngine, yukarinette })
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            // The folder is deleted last, after both processes have ended, so neither still holds
            // a file in it.
            Directory.Delete(Folder, true);
        }
    }
}
