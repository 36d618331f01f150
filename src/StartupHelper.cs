/*
 * Adds or removes a DeskPet.lnk shortcut in the current user's Startup folder; whether that file
 * exists is the registration state. Register picks the shortcut target by whether the process runs
 * inside a package. A packaged process gets explorer.exe with a shell:AppsFolder link built from
 * the package family name; otherwise the shortcut points at the executable itself. WriteShortcut
 * writes the .lnk through late-bound WScript.Shell COM calls and releases both COM objects even
 * when a call fails. File and COM exceptions reach the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace DeskPet
{
    /// <summary>
    /// OS の Windows 起動時スタートアップへの登録/解除を管理する。
    /// スタートアップフォルダ（shell:Startup）に DeskPet.lnk を作成/削除する。
    /// </summary>
    internal static class StartupHelper
    {
        /// <summary>
        /// The application id that follows "!" in the shell:AppsFolder link.
        /// </summary>
        private const string AppIdInManifest = "App";
        private const string ShortcutFileName = "DeskPet.lnk";

        // kernel32 P/Invoke
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFamilyName(ref uint packageFamilyNameLength, StringBuilder packageFamilyName);

        private const int ERROR_SUCCESS = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// The code that GetCurrentPackageFamilyName returns when the process has no package
        /// identity.
        /// </summary>
        private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        /// <summary>
        /// パッケージファミリ名を取得する (MSIX 化時のシェルリンク用)。
        /// </summary>
        public static string GetPackageFamilyName()
        {
            uint length = 0;
            // The first call passes a zero length and no buffer to ask for the needed size. For a
            // packaged process it returns ERROR_INSUFFICIENT_BUFFER and sets length; any other
            // result ends with null.
            int rc = GetCurrentPackageFamilyName(ref length, null);

            if (rc == APPMODEL_ERROR_NO_PACKAGE)
            {
                return null;
            }
            if (rc != ERROR_INSUFFICIENT_BUFFER)
            {
                return null;
            }

            // The length reported by the first call sizes the buffer that the second call fills.
            var buf = new StringBuilder((int)length);
            rc = GetCurrentPackageFamilyName(ref length, buf);
            // A failure on the second call also returns null, so Register falls back to the
            // executable path.
            if (rc != ERROR_SUCCESS)
            {
                return null;
            }

            return buf.ToString();
        }

        /// <summary>
        /// スタートアップフォルダ（shell:Startup）のパスを返す。
        /// </summary>
        private static string GetShortcutPath()
        {
            // The per-user Startup folder, combined with the fixed shortcut name.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                ShortcutFileName);
        }

        /// <summary>
        /// スタートアップに登録されているか（ショートカットファイルの存在）を確認する。
        /// </summary>
        public static bool IsRegistered()
        {
            return File.Exists(GetShortcutPath());
        }

        private static string ExplorerPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "explorer.exe");
            }
        }

        /// <summary>
        /// スタートアップフォルダにショートカットを作成する。
        /// MSIX 環境ではシステムが AUMID を解釈できるシステムリンクを使用し、
        /// 非パッケージ（通常exe）ビルドでは自分自身を直接指す通常のショートカットを使用する。
        /// </summary>
        public static void Register()
        {
            // A null family name means no package was found, so the shortcut points at the
            // executable instead.
            string packageFamilyName = GetPackageFamilyName();
            if (packageFamilyName != null)
            {
                // MSIX 形式: システムが MSIX を解釈するリンク（例: shell:AppsFolder\<PFN>!App）
                WriteShortcut(
                    GetShortcutPath(),
                    ExplorerPath,
                    "shell:AppsFolder\\" + packageFamilyName + "!" + AppIdInManifest);
            }
            else
            {
                // 非パッケージビルド: 自分自身を直接指す。スタートアップ用の引数は不要なので空。
                string exePath = Environment.ProcessPath;
                // Environment.ProcessPath can be null; in that case no shortcut is written and no
                // error is raised.
                if (exePath != null)
                {
                    WriteShortcut(
                        GetShortcutPath(),
                        exePath,
                        null);
                }
            }
        }

        /// <summary>
        /// スタートアップフォルダからショートカットを削除する。
        /// </summary>
        public static void Unregister()
        {
            var shortcutPath = GetShortcutPath();
            if (File.Exists(shortcutPath))
            {
                // The delete runs only when the shortcut exists, so unregistering twice does
                // nothing.
                File.Delete(shortcutPath);
            }
        }

        /// <summary>
        /// WScript.Shell 経由で .lnk を生成する（COM 参照を持たない late-bound 呼び出し）。
        /// </summary>
        private static void WriteShortcut(string shortcutPath, string targetPath, string arguments)
        {
            object shell = null;
            object shortcut = null;
            try
            {
                // GetTypeFromProgID returns null when the ProgID is not registered on the machine.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    throw new InvalidOperationException("WScript.Shell が利用できません。");
                }

                shell = Activator.CreateInstance(shellType)
                        ?? throw new InvalidOperationException("WScript.Shell の生成に失敗しました。");

                // InvokeMember calls the COM object by name at run time, so no interop assembly is
                // needed.
                shortcut = shellType.InvokeMember(
                               "CreateShortcut",
                               BindingFlags.InvokeMethod,
                               null,
                               shell,
                               new object[] { shortcutPath })
                           ?? throw new InvalidOperationException("ショートカットの生成に失敗しました。");

                Type shortcutType = shortcut.GetType();
                shortcutType.InvokeMember(
                    "TargetPath",
                    BindingFlags.SetProperty,
                    null,
                    shortcut,
                    new object[] { targetPath });
                // A null argument string is written as an empty string.
                shortcutType.InvokeMember(
                    "Arguments",
                    BindingFlags.SetProperty,
                    null,
                    shortcut,
                    new object[] { arguments ?? "" });
                // The .lnk file exists on disk only after Save; setting the properties alone
                // writes nothing.
                shortcutType.InvokeMember(
                    "Save",
                    BindingFlags.InvokeMethod,
                    null,
                    shortcut,
                    null);
            }
            finally
            {
                // The finally block releases both COM objects on success and on any exception, the
                // shortcut before the shell that created it.
                if (shortcut != null)
                {
                    Marshal.FinalReleaseComObject(shortcut);
                }
                if (shell != null)
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            }
        }
    }
}
