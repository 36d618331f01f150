/*
 * Builds two right-click menus with the same items: a WPF ContextMenu on the pet image, rebuilt on
 * each right-click, and a WinForms ContextMenuStrip on the tray NotifyIcon. Both take their text
 * from GetLocalizedString when they are built, so a language change appears the next time a menu
 * is rebuilt. Tray clicks arrive as WinForms events and are passed through Dispatcher.Invoke to
 * the same handlers that the WPF menu uses, with null arguments. The license item is added only
 * outside store builds.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;

namespace DeskPet
{
    public partial class PetWindow
    {
        // ライト右クリック時のコンテキストメニュー作成
        private void Image_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // コンテキストメニューを取得
            ContextMenu menu = PetImage.ContextMenu;
            // Clearing first makes each right-click rebuild the whole list instead of adding
            // duplicate items.
            menu.Items.Clear(); // 既存の項目をクリア

            MenuItem settingItem = new MenuItem();
            settingItem.Header = GetLocalizedString("MenuSettings");

            MenuItem imageItem = new MenuItem();
            imageItem.Header = GetLocalizedString("MenuOption");
            imageItem.Click += OptionMenuItem_Click;
            settingItem.Items.Add(imageItem);

            MenuItem resetItem = new MenuItem();
            resetItem.Header = GetLocalizedString("MenuResetSettings");
            resetItem.Click += ResetSettingsMenuItem_Click;
            settingItem.Items.Add(resetItem);

            // 設定項目を追加
            menu.Items.Add(settingItem);
            // セパレーターを追加
            menu.Items.Add(new Separator());

            // ヘルプ項目を作成
            MenuItem helpItem = new MenuItem();
            helpItem.Header = GetLocalizedString("MenuHelp");
            MenuItem aboutItem = new MenuItem();
            aboutItem.Header = GetLocalizedString("MenuVersion");
            aboutItem.Click += VersionMenuItem_Click;
            helpItem.Items.Add(aboutItem);

            // ヘルプ項目を追加
            menu.Items.Add(helpItem);
            // Store builds get no license item in either menu.
            if (!LicenseService.IsStoreApp)
            {
                MenuItem licenseItem = new MenuItem();
                licenseItem.Header = GetLocalizedString("MenuLicense");
                licenseItem.Click += LicenseMenuItem_Click;
                menu.Items.Add(licenseItem);
            }

            // セパレーターを追加
            menu.Items.Add(new Separator());

            // Exitメニュー項目
            MenuItem exitItem = new MenuItem();
            exitItem.Header = GetLocalizedString("MenuExit");
            exitItem.Click += ExitMenuItem_Click;
            menu.Items.Add(exitItem);

            // notifyIconのコンテキストメニューも更新
            CreateNotifyIconContextMenu();
        }

        /// <summary>
        /// Builds a new tray menu each time it is called, so localized text stays current; the old
        /// menu is disposed and replaced on the NotifyIcon.
        /// </summary>
        private void CreateNotifyIconContextMenu()
        {
            // 新しいコンテキストメニューを作成
            System.Windows.Forms.ContextMenuStrip contextMenu = new System.Windows.Forms.ContextMenuStrip();

            // コンテキストメニューが閉じられたときの処理
            contextMenu.Closed += (sender, e) =>
            {
                // UIスレッドで非同期に実行
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 自分自身がアクティブな場合のみ処理
                    if (this.IsActive)
                    {
                        // 一時的にTopmostを解除して再設定
                        bool currentTopmost = this.Topmost;
                        // Turning Topmost off and back on moves the window to the top of the
                        // z-order again after the tray menu has closed.
                        this.Topmost = false;
                        this.Topmost = currentTopmost;
                    }


                    // 非アクティブな場合でも大外し時の補正や位置更新を行う
                    if (!hideFlg)
                    {
                        // This runs at ApplicationIdle priority, after pending input and
                        // rendering. Unless the user or a dialog has hidden the pet, it is placed
                        // again on whatever window is now in the foreground.
                        currentActiveWindow = GetForegroundWindow();
                        RECT rect;
                        GetWindowRect(currentActiveWindow, out rect);

                        // This uses the same test as Timer_Tick: a target whose left and top are
                        // both zero or less is skipped.
                        if (rect.left > 0 || rect.top > 0)
                        {
                            if (this.Visibility != Visibility.Visible)
                            {
                                this.Visibility = Visibility.Visible;
                            }

                            // メニュー外クリックなどで大外しの場合の補正
                            this.Left = rect.left + imgLeft;
                            this.Top = rect.top + imgTop;
                        }
                    }
                }), DispatcherPriority.ApplicationIdle);
            };

            // 設定項目を作成
            System.Windows.Forms.ToolStripMenuItem settingItem = new System.Windows.Forms.ToolStripMenuItem(ConvertToWinFormsAccessKey(GetLocalizedString("MenuSettings")));

            // 画像設定メニュー項目
            var imageItem = new System.Windows.Forms.ToolStripMenuItem(ConvertToWinFormsAccessKey(GetLocalizedString("MenuOption")));
            imageItem.Click += (sender, e) =>
            {
                // Invoke runs the handler on the UI thread and waits for it. The handler receives
                // null for the sender and the event arguments.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    OptionMenuItem_Click(null, null);
                }));
            };
            settingItem.DropDownItems.Add(imageItem);

            // 設定リセットメニュー項目
            var resetSettingItem = new System.Windows.Forms.ToolStripMenuItem(ConvertToWinFormsAccessKey(GetLocalizedString("MenuResetSettings")));
            resetSettingItem.Click += (sender, e) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    ResetSettingsMenuItem_Click(null, null);
                }));
            };
            settingItem.DropDownItems.Add(resetSettingItem);

            contextMenu.Items.Add(settingItem);

            contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            // ヘルプ項目を作成
            var helpItem = new System.Windows.Forms.ToolStripMenuItem(ConvertToWinFormsAccessKey(GetLocalizedString("MenuHelp")));

            // バージョン情報メニュー項目
            var versionItem = new System.Windows.Forms.ToolStripMenuItem(ConvertToWinFormsAccessKey(GetLocalizedString("MenuVersion")));
            versionItem.Click += (sender, e) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    VersionMenuItem_Click(null, null);
                }));
            };
            helpItem.DropDownItems.Add(versionItem);

            contextMenu.Items.Add(helpItem);

            if (!LicenseService.IsStoreApp)
            {
                var licenseItem = new System.Windows.Forms.ToolStripMenuItem(ConvertToWinFormsAccessKey(GetLocalizedString("MenuLicense")));
                licenseItem.Click += (sender, e) =>
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        LicenseMenuItem_Click(null, null);
                    }));
                };
                contextMenu.Items.Add(licenseItem);
            }

            contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            // Exitメニュー項目
            var exitItem = new System.Windows.Forms.ToolStripMenuItem(ConvertToWinFormsAccessKey(GetLocalizedString("MenuExit")));
            exitItem.Click += (sender, e) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    ExitMenuItem_Click(null, null);
                }));
            };

            contextMenu.Items.Add(exitItem);

            // NotifyIconにコンテキストメニューを設定
            notifyIcon.ContextMenuStrip?.Dispose();
            // The old strip is disposed before this one replaces it; the null-conditional covers
            // the first call, when no strip is set yet.
            notifyIcon.ContextMenuStrip = contextMenu;
        }
    }
}
