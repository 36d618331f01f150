/*
 * Checks AtomicFile's backup behaviour. A second write keeps the previous text in a .bak file and
 * leaves no .tmp file behind. When the main file is empty, ReadCandidates returns only the
 * backup's text.
 */
using Xunit;

namespace DeskPet.Tests;

public class AtomicFileTests
{
    [Fact]
    public void WriteAllText_KeepsThePreviousContentInBak()
    {
        string path = Path.Combine(TestSetup.NewFolder(), "setting.xml");

        AtomicFile.WriteAllText(path, "first");
        AtomicFile.WriteAllText(path, "second");

        Assert.Equal("second", File.ReadAllText(path));
        Assert.Equal("first", File.ReadAllText(path + ".bak"));
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void ReadCandidates_FallsBackToBakWhenTheFileIsEmpty()
    {
        string path = Path.Combine(TestSetup.NewFolder(), "license.dat");
        File.WriteAllText(path, "");
        File.WriteAllText(path + ".bak", "saved");

        Assert.Equal(new[] { "saved" }, AtomicFile.ReadCandidates(path));
    }
}
