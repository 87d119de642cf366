/*
 * Checks that ScriptLibrary creates a missing folder, writes a script, lists it and reads its text
 * back. The unique temp root is deleted afterward.
 */
using Calroria.Ctc.Desktop;

namespace Calroria.Ctc.Tests;

public class ScriptLibraryTests
{
    [Fact]
    public void CreatesAScriptInANewLibraryFolderAndListsIt()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "scripts");
        var library = new ScriptLibrary(folder);
        // 65001 is the UTF-8 code page.
        library.Create("read.bat", "DDR5Cntrl read\r\n", folder, "", 65001);
        var entry = Assert.Single(library.List());
        Assert.Equal("read.bat", entry.Name);
        Assert.Equal("DDR5Cntrl read\r\n", ScriptLibrary.ReadText(entry));
        Directory.Delete(Path.GetDirectoryName(folder)!, true);
    }
}
