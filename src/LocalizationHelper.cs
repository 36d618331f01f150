/*
 * Looks up user-facing strings by key for the current language held in Program.language. It falls
 * back first to the English table stored under the empty-string key, then to the key itself. The
 * formatted overload builds on this lookup and fills placeholders with string.Format.
 */
using System.Collections.Generic;
using System.Windows;

namespace DeskPet
{
    public static class LocalizationHelper
    {
        /// <summary>
        /// The outer keys are language names matched exactly against Program.language. The
        /// empty-string table is the fallback for every lookup, so it needs every key, and a key
        /// missing from ja-JP shows its English text. In menu and label texts the underscore marks
        /// the WPF access key. The Japanese strings carry it as a trailing "(_S)", so each item
        /// uses the same letter in both languages.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Translations = new()
        {
            // 日本語
            ["ja-JP"] = new Dictionary<string, string>
            {
                // メニュー
                ["MenuSettings"] = "設定(_S)",
                ["MenuOption"] = "オプション設定(_O)",
                ["MenuResetSettings"] = "設定初期化(_I)",
                ["MenuHelp"] = "ヘルプ(_H)",
                ["MenuVersion"] = "バージョン情報(_A)",
                ["MenuLicense"] = "ライセンス(_L)",
                ["MenuExit"] = "終了(_X)",

                // ライセンスウィンドウ
                ["LicenseDialogTitle"] = "ライセンス登録",
                ["LicenseDialogLabel"] = "ライセンスキーを入力してください:",
                ["LicenseDialogRegistered"] = "✓ ライセンス登録済み",
                ["LicenseDialogDescription"] = "※ ライセンス未登録の状態では、設定内容は保存されません。\nアプリを起動するたびに、すべての設定がデフォルト値に戻ります。\nライセンスを登録すると、設定が保存されるようになります。",
                ["LicenseDialogRegister"] = "登録",
                ["LicenseDialogCancel"] = "キャンセル",
                ["LicenseEmptyKey"] = "ライセンスキーを入力してください。",
                ["LicenseSuccess"] = "ライセンス登録に成功しました。",
                ["LicenseFailed"] = "ライセンス登録に失敗しました。\n\nライセンスキーが正しくありません。",

                // OptionWindow
                ["OptionTitle"] = "オプション設定",
                ["TabDisplay"] = "表示",
                ["TabStartup"] = "起動",
                ["OptStartup"] = "スタートアップに登録する",
                ["OptStartupDesc"] = "Windows へのサインイン時に DeskPet を自動的に起動します。",
                ["StartupError"] = "スタートアップの設定変更に失敗しました。",
                ["GroupImage"] = "画像",
                ["GroupMove"] = "移動",
                ["DefaultImage"] = "デフォルト(_D)",
                ["CustomImage"] = "任意の画像ファイル(_F)",
                ["Language"] = "表示言語(_L)",
                ["GroupPreview"] = "プレビュー",
                ["OK"] = "OK",
                ["Cancel"] = "キャンセル",
                ["PreviewWindowTitle"] = "アクティブウィンドウ",
                ["AboutTitle"] = "デスクペット のバージョン情報",
                ["AlreadyRunning"] = "既に起動されています。",
                ["FileNotFound"] = "ファイルが見つかりません。",
                ["Scale"] = "拡大率(_S)",
                ["ScalePercent"] = "{0}%",
                ["ResetSettings"] = "設定初期化",
                ["ResetSettingsTitle"] = "設定の初期化",
                ["ResetSettingsConfirm"] = "すべての設定を初期化してアプリケーションを再起動します。\nよろしいですか？",
                ["ResetSettingsError"] = "設定の初期化中にエラーが発生しました。",
                ["Error"] = "エラー"
            },
            [""] = new Dictionary<string, string>
            {
                ["MenuSettings"] = "_Settings",
                ["MenuOption"] = "_Options",
                ["MenuResetSettings"] = "_Initialize Settings",
                ["MenuHelp"] = "_Help",
                ["MenuVersion"] = "_About",
                ["MenuLicense"] = "_License",
                ["MenuExit"] = "E_xit",
                ["LicenseDialogTitle"] = "License Registration",
                ["LicenseDialogLabel"] = "Enter your license key:",
                ["LicenseDialogRegistered"] = "✓ License Registered",
                ["LicenseDialogDescription"] = "* Without a registered license, your settings are not saved.\nEvery time you start the app, all settings revert to their defaults.\nRegister a license to enable saving your settings.",
                ["LicenseDialogRegister"] = "Register",
                ["LicenseDialogCancel"] = "Cancel",
                ["LicenseEmptyKey"] = "Please enter a license key.",
                ["LicenseSuccess"] = "License registration successful.",
                ["LicenseFailed"] = "License registration failed.\n\nThe license key is invalid.",
                ["OptionTitle"] = "Options",
                ["TabDisplay"] = "Display",
                ["TabStartup"] = "Startup",
                ["OptStartup"] = "Run at Windows startup",
                ["OptStartupDesc"] = "DeskPet will start automatically when you sign in to Windows.",
                ["StartupError"] = "Failed to change the startup setting.",
                ["GroupImage"] = "Image",
                ["GroupMove"] = "Move",
                ["DefaultImage"] = "_Default",
                ["CustomImage"] = "Custom Image _File",
                ["Language"] = "_Language",
                ["GroupPreview"] = "Preview",
                ["OK"] = "OK",
                ["Cancel"] = "Cancel",
                ["PreviewWindowTitle"] = "Active Window",
                ["AboutTitle"] = "About DeskPet",
                ["AlreadyRunning"] = "Already running.",
                ["FileNotFound"] = "File not found.",
                ["Scale"] = "_Scale",
                ["ScalePercent"] = "{0}%",
                ["ResetSettings"] = "Initialize Settings",
                ["ResetSettingsTitle"] = "Initialize Settings",
                ["ResetSettingsConfirm"] = "This will reset all settings and restart the application.\nAre you sure?",
                ["ResetSettingsError"] = "An error occurred while resetting settings.",
                ["Error"] = "Error"
            }
        };

        /// <summary>
        /// 現在の言語に基づいて文字列を取得する
        /// </summary>
        public static string GetString(string key)
        {
            // A null language is treated as the empty string, which selects the default table
            // directly.
            string language = Program.language ?? "";
            // For example, with language "fr-FR" there is no such table, so key "Cancel" falls
            // through to the default table and returns "Cancel"; with "ja-JP" it returns the
            // Japanese text.
            if (Translations.ContainsKey(language) && Translations[language].ContainsKey(key))
            {
                return Translations[language][key];
            }
            // デフォルト言語（空文字）にフォールバック
            if (Translations[""].ContainsKey(key))
            {
                return Translations[""][key];
            }
            // An unknown key comes back unchanged, e.g. "Foo" gives "Foo", so a missing entry
            // appears as its raw key in the UI instead of throwing.
            return key; // キーが見つからない場合はキー名を返す
        }

        /// <summary>
        /// 書式付き文字列を取得する
        /// </summary>
        public static string GetString(string key, params object[] args)
        {
            string format = GetString(key);
            // For example, GetString("ScalePercent", 150) finds "{0}%" and gives "150%".
            // string.Format throws FormatException when the text names a placeholder beyond the
            // supplied arguments, such as "{1}" with one argument.
            return string.Format(format, args);
        }
    }
}
