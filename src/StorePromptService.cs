/*
 * Asks once whether the user wants to rate the app, in Japanese for ja-JP and in English for any
 * other language. RunAsync waits for the host window to be ready. If AtomicFile.ReadCandidates
 * yields anything for the state file, it stops; otherwise it asks and stores yes or no. On yes it
 * opens the store review page for the product id through the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DeskPet
{
    /// <summary>
    /// ストア配布版のみ: 一度だけストアでの評価を案内する。答えは状態ファイルに残し、二度と尋ねない。
    /// </summary>
    internal static class StorePromptService
    {
        private const string StateFileName = "storeprompt.dat";
        private const int ReadyPollMilliseconds = 250;
        // 250 ms x 120 = 30 秒待ってもウィンドウが準備できなければ案内しない
        private const int ReadyPollCount = 120;

        public static async Task RunAsync(IStorePromptHost host)
        {
            // Readiness is checked before each delay, so a host that is already ready goes
            // straight on. After 120 failed checks the method returns without asking or writing a
            // state file.
            for (int i = 0; !host.IsOwnerReady; i++)
            {
                if (i >= ReadyPollCount)
                {
                    return;
                }
                await Task.Delay(ReadyPollMilliseconds);
            }

            string statePath = Path.Combine(host.StateFolder, StateFileName);
            if (AtomicFile.ReadCandidates(statePath).Any())
            {
                return;
            }

            string message = host.LanguageCode == "ja-JP"
                ? host.AppTitle + " をお楽しみいただけていますか？\nストアで評価をお願いできますか？"
                : "Are you enjoying " + host.AppTitle + "?\nWould you like to rate it in the Store?";
            bool accepted = host.AskYesNo(message);
            // The answer is saved before the store is launched, so an exception from Process.Start
            // still leaves the prompt marked as answered.
            AtomicFile.WriteAllText(statePath, accepted ? "yes" : "no");

            if (accepted)
            {
                Process.Start(new ProcessStartInfo("ms-windows-store://review/?ProductId=" + host.StoreProductId)
                {
                    UseShellExecute = true
                });
            }
        }
    }
}
