/*
 * Handlers for the items in both menus. Each dialog handler follows the same order: set hideFlg
 * and hide the pet, show the dialog modally, clear hideFlg, then record the current foreground
 * window. While hideFlg is set, Timer_Tick does not show the pet again. Reset deletes the settings
 * file and starts a new copy of the program.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;

namespace DeskPet
{
    public partial class PetWindow
    {
        // オプション(ライト右クリック) > 設定 > 画像 選択押下
        private void OptionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // オプション設定画面表示時は自分を非表示にする
            hideFlg = true;
            // After hideFlg is cleared the window is still hidden; the next Timer_Tick shows it if
            // the foreground rect passes the position test.
            this.Visibility = Visibility.Hidden;
            OptionWindow optionWindow = new OptionWindow(this);
            // ShowDialog blocks until the dialog closes. OptionWindow receives this window, whose
            // iconFilePath, imgScale and offsets are public, so the image is reloaded only when
            // the dialog returns true.
            if (optionWindow.ShowDialog() == true)
            {
                // オプション設定画面でOKを押された場合は再描画
                ViewIcon();
            }
            // オプション設定画面で設定適用した後 hideFlg を false に戻し、次回のPetWindowの表示/非表示判定が正常に行えるようにする
            hideFlg = false;
            // 現在アクティブウィンドウを保持
            currentActiveWindow = GetForegroundWindow();
        }

        // オプション(ライト右クリック) > ヘルプ > バージョン情報 選択押下
        private void VersionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // バージョンウィンドウ表示時は自分を非表示にする
            hideFlg = true;
            this.Visibility = Visibility.Hidden;
            VersionWindow versionWindow = new VersionWindow();
            versionWindow.ShowDialog();
            // バージョンウィンドウを閉じた後 hideFlg を false に戻し、次回のPetWindowの表示/非表示判定が正常に行えるようにする
            hideFlg = false;
            // 現在アクティブウィンドウを保持
            currentActiveWindow = GetForegroundWindow();
        }

        // オプション(ライト右クリック) > ライセンス 選択押下
        private void LicenseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // ライセンスウィンドウ表示時は自分を非表示にする
            hideFlg = true;
            this.Visibility = Visibility.Hidden;
            LicenseWindow licenseWindow = new LicenseWindow();
            licenseWindow.ShowDialog();
            // ライセンスウィンドウを閉じた後 hideFlg を false に戻し、次回のPetWindowの表示/非表示判定が正常に行えるようにする
            hideFlg = false;
            // 現在アクティブウィンドウを保持
            currentActiveWindow = GetForegroundWindow();
        }

        // オプション(ライト右クリック) > 終了 選択押下
        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Shutdown closes the windows, so Window_Closed still saves the settings.
            Application.Current.Shutdown();
        }

        // オプション(ライト右クリック) > 設定 > 設定リセット 選択押下
        private void ResetSettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // 確認ダイアログを表示
            MessageBoxResult result = MessageBox.Show(
                GetLocalizedString("ResetSettingsConfirm"),
                GetLocalizedString("ResetSettingsTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The flag is set before the delete, so SaveSettings, which Window_Closed
                    // calls during Shutdown, does not write the file again.
                    isResettingSettings = true;
                    // 設定ファイルを削除
                    if (System.IO.File.Exists(Program.settingFile))
                    {
                        System.IO.File.Delete(Program.settingFile);
                    }

                    // アプリケーションを再起動
                    System.Diagnostics.Process.Start(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                    // The new process is started before this one shuts down; it finds no settings
                    // file and starts with the defaults.
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    // If the delete or the restart fails, the exception message is shown after the
                    // localized error text.
                    MessageBox.Show(
                        GetLocalizedString("ResetSettingsError") + "\n" + ex.Message,
                        GetLocalizedString("Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            else
            {
                // 現在アクティブウィンドウを保持
                currentActiveWindow = GetForegroundWindow();
            }
            return;
        }
    }
}
