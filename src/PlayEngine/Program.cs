/*
 * A background player that turns queued instruction files into speech until told to quit or until
 * its host process goes away. The first command-line argument and each line received on the named
 * pipe are queued as file paths. A listener thread fills the queue and signals an event. The main
 * loop drains the queue one path at a time, reads the JSON in that file, picks or reuses a speech
 * controller, applies its settings, plays the text, then deletes the file. A timer polls every
 * five seconds and exits the process once no process with the watched name is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using NAudio.Wave;
using System.Timers;
using System.Runtime.CompilerServices;

namespace PlayEngine
{
    class Program
    {
        /// <summary>
        /// Paths waiting to be spoken, shared by the pipe listener thread and the main loop;
        /// enqueue and dequeue both lock on the queue itself.
        /// </summary>
        private static Queue<string> FileList = new Queue<string>();
        /// <summary>
        /// Shared stop flag checked by both loops; it is set by the timer, on "quit", and nowhere
        /// else.
        /// </summary>
        private static bool stopThread = false;
        static void Main(string[] args)
        {
            Console.WriteLine("======================================================");
            Console.WriteLine("A.I.Voice with Yukarinette  // Background Task Manager");
            Console.WriteLine("======================================================");
            Speech.ISpeechController speechController = null;
            // Starts signaled; it is reset before each playback and set again by the controller's
            // Finished event, after file playback, or on error.
            ManualResetEventSlim voiceWaitFlag = new ManualResetEventSlim(true);
            // Starts unsignaled; the listener sets it after each enqueue to wake the main loop
            // when the queue was empty.
            ManualResetEventSlim voiceThread = new ManualResetEventSlim(false);
            // Read outside the try block, so running with no arguments throws before any handling
            // is in place.
            string path = args[0];
            // The engine pair used to build the current controller, kept so that a controller is
            // rebuilt only when an instruction names a different pair.
            string beforeEng1 = "";
            string beforeEng2 = "";
            try
            {
                lock (FileList)
                {
                    FileList.Enqueue(path);
                }
                System.Timers.Timer timer = new System.Timers.Timer();
                timer.Elapsed += new System.Timers.ElapsedEventHandler((object sender, ElapsedEventArgs e) =>
                {
                    // No matching process means the host is gone, so the whole process exits with
                    // code 1 rather than waiting on the pipe or the queue.
                    if(Process.GetProcessesByName("Yukarinette").Length==0)
                    {
                        Console.WriteLine("ゆかりねっとが終了しました。タスクも終了します");
                        stopThread = true;
                        Environment.Exit(1);
                    }
                });
                timer.Interval = 5000; // 5000ミリ秒 = 5秒
                timer.AutoReset = true; // 永続的に繰り返す
                timer.Enabled = true; // タイマーを開始する
                // Each pass creates a fresh server on the pipe named "PlayEngine", takes one
                // connection and one line, then disposes it; so every client sends exactly one
                // path per connection.
                Thread pipeListenerThread = new Thread(() =>
                  {
                      while (stopThread == false)
                      {
                          string text = args[0];
                          try
                          {
                              using (NamedPipeServerStream namedPipeServerStream = new NamedPipeServerStream("PlayEngine"))
                              {
                                  Console.WriteLine("ゆかりねっとからの通信をまっています...");
                                  namedPipeServerStream.WaitForConnection();
                                  Console.WriteLine("着信しました。");
                                  using (StreamReader streamReader = new StreamReader(namedPipeServerStream))
                                  {
                                      // ReadLine yields null if the client closes without sending
                                      // a line; that null is still queued, and later
                                      // File.Exists(null) returns false, so it is skipped.
                                      text = streamReader.ReadLine();
                                      streamReader.Close();
                                      lock (FileList)
                                      {
                                          FileList.Enqueue(text);
                                      }
                                      voiceThread.Set();
                                      Console.WriteLine("発話待ちに登録：" + text);
                                  }
                                  namedPipeServerStream.Close();
                                  Console.WriteLine("通信を一旦終了します。");
                              }
                          }
                          catch (Exception ex)
                          {
                              Console.WriteLine("Error6:" + ex.Message + ex.StackTrace);
                          }
                      }
                      Console.WriteLine("受信スレッドを終了");
                  })
                {
                    // A background thread, so it does not keep the process alive when Main returns
                    // while it is blocked in WaitForConnection.
                    IsBackground = true
                };
                pipeListenerThread.Start();
                while (stopThread == false)
                {
                    try
                    {
                        // Reset after waking, not before; any path queued in the meantime is still
                        // found because the next pass checks Count again before waiting.
                        if(FileList.Count==0)
                        {
                            voiceThread.Wait();
                            Console.WriteLine("発話スレッドはデータを待ちます。");
                            voiceThread.Reset();
                        }
                        lock (FileList)
                        {
                            // Dequeues under the same lock the listener uses; an empty queue gives
                            // "", which fails File.Exists and just ends the pass.
                            path = FileList.Count > 0 ? FileList.Dequeue() : "";
                        }
                        if (path == "quit")
                        {
                            Console.WriteLine("終了コマンドを受信しました。");
                            stopThread = true;
                            break;
                        }
                        if (File.Exists(path))
                        {
                            Console.WriteLine("発話スレッドは発話指示を開始します。");
                            Dictionary<string, object> paramdata;
                            using (StreamReader sr = new StreamReader(path, Encoding.UTF8))
                            {
                                paramdata = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(sr.ReadToEnd());
                                sr.Close();
                            }
                            Console.WriteLine("データ解釈を実施");
                            string[] engines = new string[2] { "", "" };
                            float speed = 1, pitch = 1, accent = 1, volume = 1;
                            // Each key read here must be present in the JSON, or the indexer
                            // throws and the pass ends in the outer catch without deleting the
                            // file. When a TryParse fails it writes 0, so the initial 1 is not
                            // kept as a fallback.
                            bool noSettings = (bool)paramdata["NoSettings"];
                            float.TryParse(paramdata["Speed"].ToString(), out speed);
                            float.TryParse(paramdata["Pitch"].ToString(), out pitch);
                            float.TryParse(paramdata["Accent"].ToString(), out accent);
                            float.TryParse(paramdata["Volume"].ToString(), out volume);
                            string text = (string)paramdata["Text"];
                            // The slots are crossed: engines[1] holds Engine1 and engines[0] holds
                            // Engine2. GetInstance receives (Engine1, Engine2), and the log and
                            // the "64" retry use Engine2.
                            engines[1] = (string)paramdata["Engine1"];
                            engines[0] = (string)paramdata["Engine2"];
                            // The controller is rebuilt when none exists or when either engine
                            // name differs from the previous instruction. Otherwise the same
                            // instance is reused across messages.
                            if (speechController == null || engines[0] != beforeEng1 || engines[1] != beforeEng2)
                            {
                                Console.WriteLine("エンジンの切り替えを行います " + engines[0] + "/" + engines[1]);
                                speechController?.Dispose();
                                speechController = Speech.SpeechController.GetInstance(engines[1], engines[0]);
                                if (speechController == null)
                                {
                                    // When the first lookup finds nothing, the second engine name
                                    // is retried with "64" appended, e.g. "X" becomes "X64".
                                    speechController = Speech.SpeechController.GetInstance(engines[1], engines[0]+"64");
                                }
                                // beforeEng1 stores Engine2 and beforeEng2 stores Engine1,
                                // matching the order compared in the check above.
                                beforeEng1 = engines[0];
                                beforeEng2 = engines[1];
                            }
                            if (speechController != null)
                            {
                                try
                                {
                                    Console.WriteLine(engines[0] + "を起動する処置をします。");
                                    speechController.Activate();
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Error5:" + e.Message + e.StackTrace);
                                    // Clearing the controller after a failed Activate makes the
                                    // next instruction rebuild it, because the rebuild check
                                    // treats null as a change.
                                    speechController = null;
                                }
                                if (speechController != null)
                                {
                                    // The handler is what lets the wait on voiceWaitFlag below end
                                    // before its 15-second timeout.
                                    speechController.Finished += new EventHandler<EventArgs>((object s, EventArgs e) =>
                                    {
                                        Console.WriteLine("発話の終了を検知。");
                                        voiceWaitFlag.Set();
                                    });
                                    // Each setter is in its own try, so a controller that rejects
                                    // one value still receives the rest, and failures are dropped
                                    // silently.
                                    if (!noSettings)
                                    {
                                        try 
                                        {
                                            speechController?.SetVolume(volume);
                                        }
                                        catch { }
                                        try
                                        {
                                            speechController?.SetSpeed(speed);
                                        }
                                        catch { }
                                        try
                                        {
                                            speechController?.SetPitch(pitch);
                                        }
                                        catch { }
                                        try
                                        {
                                            speechController?.SetPitchRange(accent);
                                        }
                                        catch { }
                                        try
                                        {
                                            // Exact type comparison, so only VOICEVOXController
                                            // itself, not a derived type, gets the phoneme
                                            // settings. A missing prePhoneme or postPhoneme key
                                            // throws, which the surrounding catch swallows,
                                            // skipping both setters.
                                            if (speechController?.GetType() == typeof(Speech.VOICEVOXController))
                                            {
                                                float prephoneme = 0.1f;
                                                float postphoneme = 0.4f;
                                                float.TryParse(paramdata["prePhoneme"].ToString(), out prephoneme);
                                                float.TryParse(paramdata["postPhoneme"].ToString(), out postphoneme);
                                                (speechController as Speech.VOICEVOXController)?.SetPrePhoneme(prephoneme);
                                                (speechController as Speech.VOICEVOXController)?.SetPostPhoneme(postphoneme);
                                            }
                                        }
                                        catch { }
                                    }
                                    if (paramdata.ContainsKey("VoiceParam"))
                                    {
                                        // The nested value is turned back into JSON text with
                                        // ToString and parsed again into its own dictionary.
                                        Dictionary<string, object> voiceParam = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(paramdata["VoiceParam"].ToString());
                                        // For the three controller types below, every entry except
                                        // "Name" goes to SetVoiceParam as an unsigned integer. A
                                        // value that does not parse as uint is sent as 0, e.g.
                                        // "-5" or "1.5" becomes 0.
                                        if (speechController.GetType()==typeof(Speech.CeVIOAIController))
                                        {
                                            foreach (var keyp in voiceParam)
                                            {
                                                uint i = 0;
                                                uint.TryParse(keyp.Value.ToString(),out i);
                                                try
                                                {
                                                    if (keyp.Key != "Name") ((Speech.CeVIOAIController)speechController).SetVoiceParam(keyp.Key, i);
                                                } catch { }
                                            }
                                        }
                                        if (speechController.GetType() == typeof(Speech.CeVIOController))
                                        {
                                            foreach (var keyp in voiceParam)
                                            {
                                                uint i = 0;
                                                uint.TryParse(keyp.Value.ToString(), out i);
                                                try
                                                {
                                                    if (keyp.Key != "Name") ((Speech.CeVIOController)speechController).SetVoiceParam(keyp.Key, i);
                                                } catch { }
                                            }
                                        }
                                        if (speechController.GetType() == typeof(Speech.CeVIO64Controller))
                                        {
                                            foreach (var keyp in voiceParam)
                                            {
                                                uint i = 0;
                                                uint.TryParse(keyp.Value.ToString(), out i);
                                                try
                                                {
                                                    if (keyp.Key != "Name") ((Speech.CeVIO64Controller)speechController).SetVoiceParam(keyp.Key, i);
                                                } catch { }
                                            }
                                        }
                                        // These casts have no try of their own. A missing key, or
                                        // a Kuten or Toten value not stored as a double, throws to
                                        // the outer catch before playback. SK is passed through
                                        // YukarinetteDec before use.
                                        if (speechController.GetType() == typeof(Speech.CoeFontController))
                                        {
                                            Console.WriteLine("CoeFont独自設定開始：");
                                            (speechController as Speech.CoeFontController).SetKuten((float)((double)voiceParam["Kuten"]));
                                            (speechController as Speech.CoeFontController).SetToten((float)((double)voiceParam["Toten"]));
                                            (speechController as Speech.CoeFontController).SetAccessKey((string)voiceParam["SA"]);
                                            (speechController as Speech.CoeFontController).SetAccessSecretKey(YukarinetteDec((string)voiceParam["SK"],"Shiorin"));
                                            (speechController as Speech.CoeFontController).SetfontID((string)voiceParam["Voice"]);
                                        }
                                    }
                                    // Every controller type except these two plays the text
                                    // itself. The loop then waits up to 15000 ms for Finished
                                    // before moving to the next instruction.
                                    if (speechController?.GetType() != typeof(Speech.VOICEVOXController) && speechController?.GetType() != typeof(Speech.CoeFontController))
                                    {
                                        try
                                        {
                                            Console.WriteLine("再生を指示します　発話＝" + text);
                                            voiceWaitFlag.Reset();
                                            speechController?.Play(text);
                                            voiceWaitFlag.Wait(15000);
                                        }
                                        catch (Exception e)
                                        {
                                            Console.WriteLine("Error4:" + e.Message + e.StackTrace);
                                            voiceWaitFlag.Set();

                                        }
                                    }
                                    else
                                    {
                                        // The two file-based types instead record to a file and
                                        // play it through SoundPlayer on a chosen output device.
                                        int devNumber = -1;
                                        try
                                        {
                                            List<string> deviceNames = new List<string> { };
                                            for (int i = 0; i < WaveOut.DeviceCount; i++)
                                            {
                                                WaveOutCapabilities deviceInfo = WaveOut.GetCapabilities(i);
                                                deviceNames.Add(deviceInfo.ProductName);
                                            }
                                            string device = (string)paramdata["soundDevice"];
                                            bool found = false;
                                            // devNumber counts up from -1, so it equals the index
                                            // of the current name when the loop breaks. A name
                                            // matches when it occurs anywhere inside the requested
                                            // device string. For example, with devices ["A", "Bx"]
                                            // and soundDevice "Bx output", the loop stops at index
                                            // 1.
                                            foreach (string s in deviceNames)
                                            {
                                                devNumber++;
                                                if (device.IndexOf(s) >= 0) { found = true; break; }
                                            }
                                            // With no match, or if any step above throws, -1 is
                                            // what SoundPlayer receives.
                                            if (!found) devNumber = -1;
                                        }
                                        catch { devNumber = -1; }
                                        try
                                        {
                                            string filePath = "";
                                            if (speechController?.GetType() == typeof(Speech.VOICEVOXController)) filePath = (speechController as Speech.VOICEVOXController)?.Record(text);
                                            if (speechController?.GetType() == typeof(Speech.CoeFontController)) filePath = (speechController as Speech.CoeFontController)?.Record(text);
                                            Speech.SoundPlayer soundPlayer = new Speech.SoundPlayer(devNumber);
                                            voiceWaitFlag.Reset();
                                            soundPlayer.setVolume(volume);
                                            soundPlayer.Play(filePath);
                                            // Set right after Play returns, so nothing later waits
                                            // on this flag for the file-based path.
                                            voiceWaitFlag.Set();
                                        }
                                        catch (Exception e)
                                        {
                                            Console.WriteLine("Error4:" + e.Message + e.StackTrace);
                                            voiceWaitFlag.Set();

                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Only reached when neither lookup produced a controller; it logs
                                // every engine GetAllSpeechEngine reports so the names can be
                                // compared.
                                Console.WriteLine(engines[0] + "を初期化できません。");
                                Console.WriteLine("現在認識しているエンジン==============");
                                foreach (Speech.SpeechEngineInfo info in Speech.SpeechController.GetAllSpeechEngine())
                                {
                                    Console.WriteLine("・" + info.LibraryName + "/" + info.EngineName);
                                }
                            }
                            try
                            {
                                Console.WriteLine("指示ファイルの削除を実施：" + path);
                                // Runs whether playback succeeded or not, as long as this point is
                                // reached; a failed delete is only logged.
                                File.Delete(path);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Error3:" + e.Message + e.StackTrace);
                            }
                        }
                        path = "";
                        Console.WriteLine("1発話処理を終了。");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error2:" + e.Message + e.StackTrace);
                    }
                }
                // The controller is disposed only when the loop ends through "quit". The timer's
                // Environment.Exit path never reaches this line.
                speechController?.Dispose();
                Console.WriteLine("エンジンの開放を実施");
            }
            catch (Exception e)
            {
                Console.WriteLine("Error1:" + e.Message + e.StackTrace);
            }
        }
        /// <summary>
        /// Turns each ASCII byte of the input into three decimal digits after XOR with the key
        /// bytes, used in a repeating cycle.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static string YukarinetteEnc(string byt, string key)
        {
            Byte[] s = Encoding.ASCII.GetBytes(byt);
            Byte[] k = Encoding.ASCII.GetBytes(key);
            int j = 0;
            string result = "";
            for (int i = 0; i < s.Length; i++)
            {
                // j runs 1..k.Length and then wraps to 1, so k[j - 1] cycles through key indexes
                // 0,1,…,len-1,0. For example, with a 3-byte key the indexes are 0,1,2,0,1. An
                // empty key makes j 1 and k[0] throws IndexOutOfRangeException.
                if (j < k.Length)
                {
                    j++;
                }
                else
                {
                    j = 1;
                }
                s[i] = (byte)(s[i] ^ k[j - 1]);
                // The "000" format pads each byte to three digits, e.g. 7 becomes "007", so the
                // output is always three characters per input byte.
                result += string.Format("{0:000}", s[i]);
            }
            return result;
        }
        /// <summary>
        /// Inverse of YukarinetteEnc: it splits the digits back into bytes and applies the same XOR
        /// cycle, which undoes it because XOR with the same key byte restores the original.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static string YukarinetteDec(string byt, string key)
        {
            Byte[] k = Encoding.ASCII.GetBytes(key);
            // Integer division drops any trailing one or two characters, e.g. a 7-character input
            // yields 2 bytes.
            Byte[] s = new byte[byt.Length / 3];
            for (int i = 0; i < byt.Length / 3; i++)
            {
                // byte.Parse throws on non-digit text or a group above 255, and the exception
                // reaches the caller.
                s[i] = byte.Parse(byt.Substring(i * 3, 3));
            }
            // Same cycling as in YukarinetteEnc, so byte i is paired with key index i mod key
            // length, as required to reverse it.
            int j = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (j < k.Length)
                {
                    j++;
                }
                else
                {
                    j = 1;
                }
                s[i] = (byte)(s[i] ^ k[j - 1]);
            }
            return Encoding.ASCII.GetString(s);
        }
    }
}
