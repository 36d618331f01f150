/*
 * Runs StorePromptService against a fake host that becomes ready only after a set number of checks
 * and answers every question with no. It then checks that a second run on the same folder asks
 * nothing.
 */
using Xunit;

namespace DeskPet.Tests;

public class StorePromptServiceTests
{
    private sealed class TestHost : IStorePromptHost
    {
        private readonly int readyAfter;
        private int readyReads;

        public TestHost(string stateFolder, int readyAfter)
        {
            StateFolder = stateFolder;
            this.readyAfter = readyAfter;
        }

        public List<string> Questions { get; } = new();
        public string StoreProductId => "TEST";
        public string StateFolder { get; }
        public string LanguageCode { get; set; } = "";
        public string AppTitle => "DeskPet";
        public IntPtr OwnerHandle => new IntPtr(1);
        /// <summary>
        /// Each read increments the counter, so readyAfter 2 gives false, false, then true, and
        /// RunAsync waits through two delays first.
        /// </summary>
        public bool IsOwnerReady => ++readyReads > readyAfter;

        public bool AskYesNo(string message)
        {
            Questions.Add(message);
            return false;
        }
    }

    [Fact]
    public async Task RunAsync_AsksOnceWhenReadyAndRemembersANo()
    {
        string folder = TestSetup.NewFolder();
        var first = new TestHost(folder, readyAfter: 2) { LanguageCode = "ja-JP" };

        await StorePromptService.RunAsync(first);

        Assert.Single(first.Questions);
        Assert.Contains("ストア", first.Questions[0]);
        Assert.NotEmpty(Directory.GetFiles(folder));

        // With readyAfter 0 the host is ready at the first check, so only the stored answer keeps
        // this run from asking.
        var second = new TestHost(folder, readyAfter: 0);
        await StorePromptService.RunAsync(second);

        Assert.Empty(second.Questions);
    }
}
