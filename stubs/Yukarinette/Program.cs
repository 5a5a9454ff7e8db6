// Stand-in for Yukarinette: sends each line of its standard input over the named pipe PlayEngine, as the plug-in does.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Yukarinette
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("代替ゆかりねっと：指示ファイルのパスか quit を入力してください。");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    bool sent = false;
                    while (!sent)
                    {
                        using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "PlayEngine", PipeDirection.InOut))
                        {
                            pipe.Connect(10000);
                            // PlayEngine closes the pipe once it has read the line. On Linux a connection made
                            // while it closes its listener is reset unread instead: then it is made again.
                            try
                            {
                                pipe.Write(Encoding.UTF8.GetBytes(line + "\n"));
                                sent = pipe.Read(new byte[1]) == 0;
                            }
                            catch (IOException) { }
                        }
                    }
                    Console.WriteLine("送信しました：" + line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("送信できません：" + e.Message);
                }
            }
        }
    }
}
