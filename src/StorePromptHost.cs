/*
 * Adapts a WPF window for the store prompt. It passes on the product id, state folder, app title
 * and the current language. It reports the window as ready only once it is loaded and has a native
 * handle, and it shows the yes/no question as a message box owned by that window.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace DeskPet
{
    /// <summary>
    /// ストア案内のダイアログをペットウィンドウに結び付け、状態フォルダと表示言語を渡す。
    /// </summary>
    internal sealed class StorePromptHost : IStorePromptHost
    {
        private readonly Window owner;
        private readonly Func<string> languageProvider;

        public StorePromptHost(Window owner, string storeProductId, string stateFolder, string appTitle, Func<string> languageProvider)
        {
            this.owner = owner;
            StoreProductId = storeProductId;
            StateFolder = stateFolder;
            AppTitle = appTitle;
            this.languageProvider = languageProvider;
        }

        public string StoreProductId { get; }

        public string StateFolder { get; }

        public string AppTitle { get; }

        // 表示する時点の言語を返すため、読むたびにコールバックを呼ぶ
        public string LanguageCode => languageProvider();

        /// <summary>
        /// A new WindowInteropHelper is built on each read. Its Handle stays IntPtr.Zero until the
        /// window's native handle exists.
        /// </summary>
        public IntPtr OwnerHandle => new WindowInteropHelper(owner).Handle;

        public bool IsOwnerReady => owner.IsLoaded && OwnerHandle != IntPtr.Zero;

        public bool AskYesNo(string message)
        {
            return MessageBox.Show(owner, message, AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }
}
