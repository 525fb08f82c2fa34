/*
 * Checks archive entry display rules, engine error cases, and a self-test round trip in a fresh
 * temporary directory.
 */
using System.IO;
using QuietZip;
using Xunit;
public class Tests {
    [Fact] public void EntryRules() {
        // 1023 bytes stays below the KB threshold, while 1536 / 1024 gives 1.5 KB.
        Assert.Equal("1023 B",new ArchiveEntry{Size=1023}.SizeText); Assert.Equal("1.5 KB",new ArchiveEntry{Size=1536}.SizeText);
        var folder=new ArchiveEntry{Folder=true}; Assert.Equal("—",folder.SizeText); Assert.Equal("文件夹",folder.Kind);
        Assert.Equal("",new ArchiveEntry{Name="a"}.Kind); Assert.Equal("TXT",new ArchiveEntry{Name="a.txt"}.Kind);
    }
    [Fact] public void EngineErrors() {
        Assert.Throws<EngineException>(()=>ArchiveEngine.Compress(new string[0],"x.zip"));
        // The temporary file exists but is empty, and extracting it must raise EngineException.
        Assert.Throws<EngineException>(()=>ArchiveEngine.Extract(Path.GetTempFileName(),"out"));
    }
    [Fact] public void SelfTestRoundTrip() { Assert.Equal(0,SelfTests.Run(Directory.CreateTempSubdirectory().FullName)); }
}
