using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO.Compression;
using System.Windows.Interop;
using Microsoft.Win32;

namespace QuietZip
{
    public static class Program {
        static Mutex running;
        [STAThread] public static int Main(string[] args) {
            try {
                // Self-test returns before the mutex or the WPF Application is created. In that
                // case the finally block sees a null mutex.
                if (args.Length>=2 && args[0]=="--self-test") return SelfTests.Run(args[1]);
                running=new Mutex(false,@"Local\QuietZip.AppRunning");
                var timer=Stopwatch.StartNew();
                var app=new Application();
                var c=new MainController();
                // Render returns before app.Run, so the window never enters the message loop.
                if (args.Length>=2 && args[0]=="--render") { c.Render(args[1],args.Length>2); return 0; }
                if (args.Length>=2 && args[0]=="--close-test") c.Window.ContentRendered+=(s,e)=>c.CloseTest(args[1]);
                if (args.Length>=2 && args[0]=="--startup-test") { c.Window.ContentRendered+=(s,e)=>{ File.WriteAllText(args[1],timer.ElapsedMilliseconds.ToString()); c.Window.Close(); }; }
                else if (args.Length>0 && (args[0]=="--compress" || args[0]=="--extract")) {
                    int testIndex=Array.IndexOf(args,"--integration-test");
                    // Paths run from after the mode flag up to "--integration-test". With
                    // "--compress a b --integration-test x y" the flag is at index 3, so Take(2)
                    // yields a and b.
                    c.LoadShell(args[0]=="--compress",args.Skip(1).Take(testIndex<0?args.Length-1:testIndex-1).ToArray());
                    // Exactly two values must follow "--integration-test". Any other count is
                    // rejected before the window opens.
                    if (testIndex>=0) { if (args.Length!=testIndex+3) throw new EngineException("测试参数不完整。"); c.Window.ContentRendered+=(s,e)=>c.IntegrationTest(args[testIndex+1],args[testIndex+2]); }
                }
                else if (args.Length>0 && !args[0].StartsWith("--")) c.Add(args.Where(File.Exists).Concat(args.Where(Directory.Exists)).ToArray());
                app.Run(c.Window);
                return 0;
            } catch(Exception ex) {
                // These test modes write the failure to test-error.txt beside the executable
                // instead of showing a dialog.
                if (args.Length>0 && new[]{"--self-test","--render","--startup-test"}.Contains(args[0])) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-error.txt"),ex.ToString()); return 1; }
                MessageBox.Show(ex.Message,"轻简压缩无法启动");
                return 1;
            } finally { if (running!=null) running.Dispose(); }
        }
    }
    /// <summary>
    /// Kind is the upper-cased extension without its dot, and is empty for a name with no
    /// extension.
    /// </summary>
    public sealed class ArchiveEntry { public string Name {get;set;} public long Size {get;set;} public bool Folder {get;set;} public string Kind {get{ return Folder?"文件夹":Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();}} public string SizeText {get{return Folder?"—":ArchiveEngine.Pretty(Size);}} }
    public sealed class EngineException:Exception { public EngineException(string message):base(message){} }
}
