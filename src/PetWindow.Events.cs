/*
 * Keeps the pet window placed at a fixed offset from the top-left corner of whichever window is in
 * the foreground, and saves that offset between runs. Window_Loaded reads the settings, loads the
 * image and places the window once. After that, Timer_Tick polls the foreground window and moves
 * the pet by imgLeft and imgTop, hiding it when the target's left and top are both zero or less.
 * LoadSettings and SaveSettings read and write the file, icon, offsets, language and scale as
 * attributes of one "view" element, and both do nothing unless LicenseService.IsLicensed.
 * Window_Closed saves the settings and then releases the animation and the tray icon.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;
using System.IO;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Xml;
using Microsoft.Win32;

namespace DeskPet
{
    public partial class PetWindow
    {
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 設定の読み込みと初期化
            LoadSettings();
            // ViewIcon must run after LoadSettings, because it reads the iconFilePath and imgScale
            // that LoadSettings has just set.
            ViewIcon();

            RECT rect;
            IntPtr hWnd = GetForegroundWindow();
            GetWindowRect(hWnd, out rect);
            currentActiveWindow = hWnd;
            // The pet is placed only when at least one of the target's left and top is positive.
            // For example, a rect at (120, 0) with offsets 0 and -118 puts the pet at (120, -118).
            // Otherwise the pet starts hidden and Timer_Tick shows it later.
            if (rect.left > 0 || rect.top > 0)
            {
                this.Left = rect.left + imgLeft;
                this.Top = rect.top + imgTop;
            }
            else
            {
                this.Visibility = Visibility.Hidden;
            }

            // トレイアイコンのコンテキストメニューを作成
            CreateNotifyIconContextMenu();

            // ContextMenu の Opened/Closed イベントを購読してアニメーションを制御
            if (PetImage.ContextMenu != null)
            {
                // The animation stops while the image's right-click menu is open and continues
                // when the menu closes.
                PetImage.ContextMenu.Opened += (s, args) =>
                {
                    iconController?.Pause();
                };

                PetImage.ContextMenu.Closed += (s, args) =>
                {
                    iconController?.Resume();
                };
            }

            // マウスイベントの追加
            PetImage.MouseLeftButtonDown += PetImage_MouseLeftButtonDown;
            // These handlers share isDragging with Timer_Tick, which stops repositioning while a
            // drag is under way.
            PetImage.MouseLeftButtonUp += PetImage_MouseLeftButtonUp;
            PetImage.MouseMove += PetImage_MouseMove;
            PetImage.Cursor = Cursors.Hand;

            // ストア配布版のみ: ストアへの案内を実行
            if (LicenseService.IsStoreApp)
            {
                // This runs only in store builds. The host receives this window, the folder that
                // holds the settings file, and a delegate, so the language is read when the host
                // needs it rather than now.
                StorePromptService.RunAsync(new StorePromptHost(
                    this,
                    "YOUR_STORE_PRODUCT_ID",
                    Path.GetDirectoryName(Program.settingFile),
                    "DeskPet",
                    () => Program.language));
            }
        }

        // アイコンを表示する
        private void ViewIcon()
        {
            // AnimatedImageController を初期化（必要なら一度だけ）
            if (iconController == null)
            {
                // The controller is created once and then reused; on later calls the running
                // animation is stopped before a new image is loaded.
                iconController = new AnimatedImageController(this.PetImage);
            }
            else
            {
                // 既存インスタンスがある場合は停止してから読み込む
                iconController.Stop();
            }

            bool loaded = false;
            // If the path is missing, null or names no file, or if loading it throws, the bundled
            // image in the fallback below is loaded instead.
            if (File.Exists(iconFilePath))
            {
                try
                {
                    iconController.Load(new Uri(iconFilePath));
                    loaded = true;
                }
                catch
                {
                    loaded = false;
                }
            }

            if (!loaded)
            {
                Uri uri = new Uri("pack://application:,,,/DeskPet;component/Resources/image.png");
                iconController.Load(uri);
            }

            // The pixel size is taken from the controller after a load has succeeded, either from
            // the user's file or from the fallback.
            originalWidth = iconController.PixelWidth;
            originalHeight = iconController.PixelHeight;
            this.PetImage.Stretch = Stretch.None;

            // トランスフォームをクリア
            this.PetImage.RenderTransform = null;
            // All transforms are cleared first, so a scale from an earlier ViewIcon call does not
            // remain or combine with the new one.
            this.PetImage.LayoutTransform = null;
            this.MainGrid.RenderTransform = null;
            this.MainGrid.LayoutTransform = null;

            // 拡大縮小処理 (LayoutTransformで全体を拡大縮小)
            if (Math.Abs(imgScale - 1.0) > 0.001)
            {
                // The 0.001 tolerance skips the transform at a scale of 1.0. LayoutTransform
                // changes the measured size, so an image at scale 2 makes the auto-sized window
                // twice as large.
                System.Windows.Media.ScaleTransform scale = new System.Windows.Media.ScaleTransform(imgScale, imgScale);
                this.PetImage.LayoutTransform = scale;
            }

            // NaN means automatic size, so the image takes its natural size after the scale.
            this.PetImage.Width = double.NaN;
            this.PetImage.Height = double.NaN;

            // ウィンドウサイズを再計算するため問題のないとされているWidthをNaNに。(ReLayout Hack)
            this.MainGrid.Width = double.NaN;
            this.MainGrid.Height = double.NaN;

            // Forces a layout pass now, so the window size matches the new image before the next
            // position update.
            this.UpdateLayout();
        }

        /// <summary>
        /// Called every 200 ms by the timer from InitializeTimer. Each call reads the foreground
        /// window again, so the pet follows windows as they move or change focus.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (isDragging)
            {
                // While a drag is under way the mouse handlers own the position; moving the window
                // here as well would pull it back against the cursor.
                return;
            }

            RECT rect;
            IntPtr activeWindow = GetForegroundWindow();
            GetWindowRect(activeWindow, out rect);
            // This window's own handle, used to tell when the pet itself is the foreground window.
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            bool isMySelfActive = activeWindow == handle;
            // Both coordinates zero or less counts as no usable target: a rect at (-8, -8) hides
            // the pet, but (0, 50) does not. The stored target is cleared in that case.
            if (rect.left <= 0 && rect.top <= 0)
            {
                // When hideFlg is set, the code that set it has already hidden the window.
                if (!hideFlg)
                {
                    this.Visibility = Visibility.Hidden;
                }
                currentActiveWindow = IntPtr.Zero;
            }
            else
            {
                // A pet hidden by the user or by an open dialog (hideFlg) stays hidden until that
                // flag is cleared.
                if (hideFlg && this.Visibility == Visibility.Hidden)
                {
                    return;
                }
                // マイウィンドウがアクティブになっていない場合に更新
                if (!isMySelfActive)
                {
                    // When the pet itself is in the foreground, for example after a click on it,
                    // its position is left alone.
                    if (this.Visibility != Visibility.Visible)
                    {
                        this.Visibility = Visibility.Visible;
                    }
                    // The followed window is recorded so that a drag can measure the new offset
                    // from its corner.
                    currentActiveWindow = activeWindow;
                    this.Left = rect.left + imgLeft;
                    this.Top = rect.top + imgTop;
                }
            }
        }

        private void LoadSettings()
        {
            // 既定値で初期化
            imgLeft = imgLeftDef;
            // The defaults are set first. An unlicensed run, a missing file or an early read
            // failure therefore leaves them in place, but attributes read before a failure keep
            // the values that were read.
            imgTop = imgTopDef;
            imgScale = 1.0;

            // An unlicensed run ignores the settings file and keeps the defaults.
            if (!LicenseService.IsLicensed)
            {
                return;
            }

            if (File.Exists(Program.settingFile))
            {
                try
                {
                    XmlDocument xml = new XmlDocument();
                    xml.Load(Program.settingFile);
                    // Only the first "view" element is read. A missing element or a missing
                    // required attribute throws a NullReferenceException, which the catch below
                    // handles.
                    XmlNode viewNode = xml.DocumentElement.GetElementsByTagName("view")[0];
                    this.iconFilePath = viewNode.Attributes["file"].Value;
                    // Convert.ToInt32 parses with the current culture, the same culture that
                    // SaveSettings uses to write these values; text that is not a number throws
                    // into the catch.
                    imgLeft = Convert.ToInt32(viewNode.Attributes["left"].Value);
                    imgTop = Convert.ToInt32(viewNode.Attributes["top"].Value);
                    Program.language = viewNode.Attributes["lang"].Value;
                    // The scale attribute is optional; a file without it keeps a scale of 1.0.
                    if (viewNode.Attributes["scale"] != null)
                    {
                        string scaleStr = viewNode.Attributes["scale"].Value;
                        // Scale is written with the invariant culture, so it is read the same way;
                        // values are clamped to the slider's 0.1 to 3.0, so 5 becomes 3.0.
                        imgScale = Convert.ToDouble(scaleStr, CultureInfo.InvariantCulture);
                        if (imgScale < 0.1) imgScale = 0.1;
                        if (imgScale > 3.0) imgScale = 3.0;
                    }
                }
                catch (Exception)
                {
                    // 読み込みエラー時は既定のアイコンを使用
                    this.iconFilePath = null;
                }
            }
        }

        // 設定を保存
        public void SaveSettings()
        {
            // During a reset the settings file has been deleted. Window_Closed calls this method
            // during shutdown, and without this check it would write the file again.
            if (isResettingSettings)
                return;

            // Unlicensed runs never write a settings file.
            if (!LicenseService.IsLicensed)
            {
                return;
            }

            try
            {
                // XmlDocumentの作成
                XmlDocument xml = new XmlDocument();

                // ルート要素の作成
                XmlElement root = xml.CreateElement("settings");
                xml.AppendChild(root);

                // viewタグの作成
                XmlElement view = xml.CreateElement("view");
                XmlAttribute attr = xml.CreateAttribute("file");
                // A null path is written as an empty string; on the next load, File.Exists returns
                // false for it and the bundled image is used.
                attr.Value = iconFilePath ?? string.Empty;
                view.Attributes.Append(attr);
                XmlAttribute left = xml.CreateAttribute("left");
                left.Value = imgLeft.ToString();
                view.Attributes.Append(left);
                XmlAttribute top = xml.CreateAttribute("top");
                top.Value = imgTop.ToString();
                view.Attributes.Append(top);
                XmlAttribute lang = xml.CreateAttribute("lang");
                lang.Value = Program.language;
                view.Attributes.Append(lang);
                XmlAttribute scaleAttr = xml.CreateAttribute("scale");
                // The invariant culture writes 1.5 as "1.5" in every locale, which matches how
                // LoadSettings parses it.
                scaleAttr.Value = imgScale.ToString(CultureInfo.InvariantCulture);
                view.Attributes.Append(scaleAttr);
                root.AppendChild(view);

                // XMLファイルに保存（アトミック書き込み: 一時ファイル → Fsync → 置換）
                string finalPath = Program.settingFile;
                // The document is written to a sibling .tmp file first, so the real file is never
                // left half written.
                string tempPath = finalPath + ".tmp";
                using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    xml.Save(fs);
                    // flushToDisk forces the bytes onto the disk before the swap, so the replacing
                    // file is complete.
                    fs.Flush(flushToDisk: true);
                }

                // File.Replace needs an existing destination, so the very first save uses
                // File.Move instead.
                if (File.Exists(finalPath))
                {
                    // File.Replace は既存ファイルのアトミック置換（第3引数はバックアップ先）
                    string backupPath = finalPath + ".bak";
                    // Replace swaps the new file in and moves the old one to .bak; that backup is
                    // no longer needed and is deleted afterwards.
                    File.Replace(tempPath, finalPath, backupPath, ignoreMetadataErrors: true);
                    try
                    {
                        File.Delete(backupPath);
                    }
                    catch
                    {
                        // バックアップ削除失敗は致命的でないため無視
                    }
                }
                else
                {
                    File.Move(tempPath, finalPath);
                }
            }
            catch (Exception)
            {
                // 保存失敗時は黙って無視
            }
        }

        /// <summary>
        /// The settings are saved before the animation and the tray icon are released, so the last
        /// drag offset persists.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            SaveSettings();
            // The tray icon is hidden before it is disposed.
            iconController?.Stop();
            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
            }
        }
    }
}
