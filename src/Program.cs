/*
 * A small WPF zip tool. Main reads the command-line switches and either runs a headless self-test,
 * renders the window to a PNG, runs a timing or integration test, or opens the window preloaded
 * with files to compress or archives to extract. ArchiveEngine lists, creates and extracts zip
 * files with System.IO.Compression, and reports unreadable archives as EngineException.
 * MainController builds the window in code and keeps one piece of mode state: the archives field
 * is null in compress mode and holds the loaded archive paths in extract mode. Start and Run check
 * that field to choose a save or folder dialog, then compress the listed names or extract each
 * archive.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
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
                // Self-test returns before the mutex or Application exists, so it needs no UI.
                if (args.Length>=2 && args[0]=="--self-test") return SelfTests.Run(args[1]);
                // The named mutex is created without taking ownership and is disposed in the
                // finally block on every exit path.
                running=new Mutex(false,@"Local\QuietZip.AppRunning");
                // The timer starts before the Application and window are built, so startup-test
                // measures construction through first render.
                var timer=Stopwatch.StartNew();
                var app=new Application();
                var c=new MainController();
                // Render returns before app.Run, so the window is never shown. Any third argument
                // selects double scale.
                if (args.Length>=2 && args[0]=="--render") { c.Render(args[1],args.Length>2); return 0; }
                if (args.Length>=2 && args[0]=="--close-test") c.Window.ContentRendered+=(s,e)=>c.CloseTest(args[1]);
                if (args.Length>=2 && args[0]=="--startup-test") { c.Window.ContentRendered+=(s,e)=>{ File.WriteAllText(args[1],timer.ElapsedMilliseconds.ToString()); c.Window.Close(); }; }
                else if (args.Length>0 && (args[0]=="--compress" || args[0]=="--extract")) {
                    // Example: "--compress a b --integration-test out.zip r.txt" gives testIndex
                    // 3, so Take(2) yields a and b. The length must then be 6, which is 3+3.
                    int testIndex=Array.IndexOf(args,"--integration-test");
                    c.LoadShell(args[0]=="--compress",args.Skip(1).Take(testIndex<0?args.Length-1:testIndex-1).ToArray());
                    if (testIndex>=0) { if (args.Length!=testIndex+3) throw new EngineException("测试参数不完整。"); c.Window.ContentRendered+=(s,e)=>c.IntegrationTest(args[testIndex+1],args[testIndex+2]); }
                }
                else if (args.Length>0 && !args[0].StartsWith("--")) c.Add(args.Where(File.Exists).Concat(args.Where(Directory.Exists)).ToArray());
                app.Run(c.Window);
                return 0;
            } catch(Exception ex) {
                // For these switches the error goes to test-error.txt beside the executable
                // instead of a message box.
                if (args.Length>0 && new[]{"--self-test","--render","--startup-test"}.Contains(args[0])) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-error.txt"),ex.ToString()); return 1; }
                MessageBox.Show(ex.Message,"轻简压缩无法启动");
                return 1;
            } finally { if (running!=null) running.Dispose(); }
        }
    }
    /// <summary>
    /// Kind takes only the last extension, so "x.tar.gz" shows "GZ".
    /// </summary>
    public sealed class ArchiveEntry { public string Name {get;set;} public long Size {get;set;} public bool Folder {get;set;} public string Kind {get{ return Folder?"文件夹":Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();}} public string SizeText {get{return Folder?"—":ArchiveEngine.Pretty(Size);}} }
    public sealed class EngineException:Exception { public EngineException(string message):base(message){} }
    public static class ArchiveEngine {
        /// <summary>
        /// Divides by 1024 at most four times, so 1536 gives "1.5 KB" and anything larger than TB
        /// stays in TB.
        /// </summary>
        public static string Pretty(long size) { double v=size; int i=0; for (;v>=1024 && i<4;i++) v/=1024; return v.ToString("0.#")+" "+new[]{"B","KB","MB","GB","TB"}[i]; }
        /// <summary>
        /// Only InvalidDataException is translated. Other IO errors propagate unchanged.
        /// </summary>
        static ZipArchive Open(string archive) { try { return ZipFile.OpenRead(archive); } catch(InvalidDataException) { throw new EngineException("不是有效的压缩包："+Path.GetFileName(archive)); } }
        public static ArchiveEntry[] List(string archive) { using (var z=Open(archive)) return z.Entries.Select(e=>new ArchiveEntry{Name=e.FullName,Size=e.Length,Folder=e.FullName.EndsWith("/")}).ToArray(); }
        public static void Compress(string[] paths, string archive) { if (paths.Length==0) throw new EngineException("没有要压缩的文件。");
            // Entry names are relative to each path's parent folder, so a folder "docs" keeps its
            // own name: "docs/b/c.bin". File.Create overwrites an existing archive, and empty
            // folders add no entries because only files are enumerated.
            using (var z=new ZipArchive(File.Create(archive),ZipArchiveMode.Create)) foreach (var p in paths) foreach (var f in Directory.Exists(p)?Directory.GetFiles(p,"*",SearchOption.AllDirectories):new[]{p}) z.CreateEntryFromFile(f,Path.GetRelativePath(Directory.GetParent(p).FullName,f).Replace('\\','/')); }
        /// <summary>
        /// Extraction overwrites existing files in the target folder.
        /// </summary>
        public static void Extract(string archive, string folder) { using (var z=Open(archive)) z.ExtractToDirectory(folder,true); }
    }
    public static class SelfTests {
        public static int Run(string folder) {
            // Changes the process working directory so the relative names resolve inside the test
            // folder.
            Directory.CreateDirectory(folder+"/docs/b"); Directory.SetCurrentDirectory(folder); string[] names={"a.txt","docs/b/c.bin"}; File.WriteAllText(names[0],"你好，世界"); File.WriteAllBytes(names[1],new byte[5000]);
            ArchiveEngine.Compress(new[]{names[0],"docs"},"test.zip"); var list=ArchiveEngine.List("test.zip"); ArchiveEngine.Extract("test.zip","out");
            // This assumes entries come back in the same order as names, and compares each entry's
            // size and extracted bytes with the source.
            for (int i=0;i<names.Length;i++) if (list.Length!=names.Length || list[i].Name!=names[i] || list[i].Size!=new FileInfo(names[i]).Length || !File.ReadAllBytes("out/"+names[i]).SequenceEqual(File.ReadAllBytes(names[i]))) throw new EngineException("自检失败："+names[i]);
            return 0;
        }
    }
    public sealed class MainController {
        public Window Window {get;}
        ListView list=new ListView(); TextBlock status=new TextBlock(); string[] archives;
        public MainController() {
            var view=new GridView(); list.View=view; string[] columns={"名称","Name","类型","Kind","大小","SizeText"};
            // Columns holds pairs of header text and the ArchiveEntry property bound to it.
            for (int i=0;i<columns.Length;i+=2) view.Columns.Add(new GridViewColumn{Header=columns[i],DisplayMemberBinding=new Binding(columns[i+1])});
            var bar=new StackPanel{Orientation=Orientation.Horizontal,Children={Tool("添加…",()=>{ var d=new OpenFileDialog{Multiselect=true}; if (d.ShowDialog()==true) Add(d.FileNames); }),
                Tool("打开压缩包…",()=>{ var d=new OpenFileDialog{Filter="*.zip|*.zip"}; if (d.ShowDialog()==true) LoadShell(false,d.FileNames); }),Tool("开始…",Start)}};
            DockPanel.SetDock(bar,Dock.Top); DockPanel.SetDock(status,Dock.Bottom); Window=new Window{Title="轻简压缩",Width=640,Height=420,Content=new DockPanel{Children={bar,status,list}}};
        }
        /// <summary>
        /// Exceptions from any toolbar action are shown in the status bar instead of ending the
        /// app.
        /// </summary>
        Button Tool(string text, Action click) { var b=new Button{Content=text}; b.Click+=(s,e)=>{ try { click(); } catch(Exception ex) { status.Text=ex.Message; } }; return b; }
        /// <summary>
        /// In extract mode, adding files switches to compress mode, and LoadShell clears the list
        /// so only the new paths remain.
        /// </summary>
        public void Add(string[] paths) { if (archives!=null) LoadShell(true,paths); else foreach (var p in paths) list.Items.Add(new ArchiveEntry{Name=p,Folder=Directory.Exists(p),Size=File.Exists(p)?new FileInfo(p).Length:0}); }
        /// <summary>
        /// archives is assigned only after every archive has been listed.
        /// </summary>
        public void LoadShell(bool compress, string[] paths) { archives=null; list.Items.Clear(); if (compress) Add(paths); else { foreach (var e in paths.SelectMany(ArchiveEngine.List)) list.Items.Add(e); archives=paths; } }
        void Start() { if (archives==null) { var d=new SaveFileDialog{Filter="*.zip|*.zip"}; if (d.ShowDialog()==true) Run(d.FileName); } else { var d=new OpenFolderDialog(); if (d.ShowDialog()==true) Run(d.FolderName); } }
        /// <summary>
        /// In compress mode each item's Name is the full path that was added, and that path is
        /// handed to Compress.
        /// </summary>
        void Run(string target) { if (archives==null) ArchiveEngine.Compress(list.Items.Cast<ArchiveEntry>().Select(e=>e.Name).ToArray(),target); else foreach (var a in archives) ArchiveEngine.Extract(a,target); status.Text="已完成："+target; }
        /// <summary>
        /// A failure is written to the report as its message rather than thrown, and the window
        /// closes in either case.
        /// </summary>
        public void IntegrationTest(string target, string report) { var result="OK"; try { Run(target); } catch(Exception ex) { result=ex.Message; } File.WriteAllText(report,result); Window.Close(); }
        public void CloseTest(string report) { var timer=Stopwatch.StartNew(); Window.Close(); File.WriteAllText(report,timer.ElapsedMilliseconds.ToString()); }
        public void Render(string file, bool large) {
            // Layout is run by hand because the window is never shown. Scale 2 doubles both the
            // pixel size and the DPI (192).
            var content=(UIElement)Window.Content; var size=new Size(Window.Width,Window.Height); int scale=large?2:1; content.Measure(size); content.Arrange(new Rect(size));
            var bitmap=new RenderTargetBitmap((int)size.Width*scale,(int)size.Height*scale,96*scale,96*scale,PixelFormats.Pbgra32); bitmap.Render(content);
            var png=new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bitmap)); using (var stream=File.Create(file)) png.Save(stream);
        }
    }
}
