/*
 * At startup, claims a machine-wide named mutex; if it already exists, briefly connects to a named
 * pipe to signal the earlier process, then continues startup either way.
 */
using System.Windows;
using System.Threading;
using System.IO.Pipes;

namespace BraroRia
{
    public partial class App : System.Windows.Application
    {
        private static Mutex _mutex = null;

        protected override void OnStartup(StartupEventArgs e)
        {
            _mutex = new Mutex(true, @"Global\YourApp_SingleInstance_Mutex", out bool createdNew);

            // createdNew is false when another process already created the mutex.
            if (!createdNew)
            {
                SendExitSignalToOldInstance();
            }

            base.OnStartup(e);
        }

        private static void SendExitSignalToOldInstance()
        {
            try
            {
                // No bytes are written; the connection itself is the signal.
                using var client = new NamedPipeClientStream(".", "YourAppExitPipe", PipeDirection.Out);
                // 旧プロセスへ接続して終了指示を送る（短めタイムアウト）
                client.Connect(300);
            }
            catch
            {
                // 旧プロセスが掴んでいてパイプ接続できない場合は放置
            }
        }
    }
}
