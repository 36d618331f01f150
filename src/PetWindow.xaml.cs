/*
 * Holds the pet window's shared fields and its setup. The constructor starts the 200 ms follow
 * timer and creates the tray icon before Window_Loaded runs. imgLeft and imgTop hold the pet's
 * offset from the top-left corner of the followed window; imgLeftDef and imgTopDef supply the
 * offset when no settings apply. Double-clicking the tray icon toggles visibility through hideFlg.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.ExceptionServices;
using System.Xml.Serialization;
using System.IO;

namespace DeskPet
{
    /// <summary>
    /// PetWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PetWindow : Window
    {
        // 初期位置 ※設定ファイルがない場合に使用
        public static int imgLeftDef = 0;
        /// <summary>
        /// The negative default puts the pet 118 pixels above the followed window's top edge.
        /// </summary>
        public static int imgTopDef = -118;

        // imgLeft: ウィンドウの左端からのオフセット(ピクセル)
        public int imgLeft;
        // imgTop: ウィンドウの上端からのオフセット(ピクセル)
        public int imgTop;

        // アイコンのパス:
        public string iconFilePath;
        /// <summary>
        /// Set during a reset so that SaveSettings writes nothing.
        /// </summary>
        public bool isResettingSettings = false; // リセット中フラグ

        private DispatcherTimer timer; // タイマー
        /// <summary>
        /// True while the user or an open dialog has hidden the pet; Timer_Tick then leaves it
        /// hidden.
        /// </summary>
        private Boolean hideFlg; // 非表示フラグ
        private double originalWidth; // 元画像の幅
        private double originalHeight; // 元画像の高さ
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private AnimatedImageController? iconController;

        private bool isDragging = false;
        private Point clickPosition;  // マウスクリック時の位置 (ウィンドウ基準座標)
        private int dragStartLeft;   // ドラッグ開始時の imgLeft 値
        private int dragStartTop;    // ドラッグ開始時の imgTop 値
        /// <summary>
        /// The window the pet follows, and the reference for drag offsets; it is zero when there is
        /// no usable target.
        /// </summary>
        private IntPtr currentActiveWindow = new IntPtr(0);

        /// <summary>
        /// Kept between 0.1 and 3.0 when loaded from the settings file, and applied as a
        /// LayoutTransform in ViewIcon.
        /// </summary>
        public double imgScale = 1.0;

        // コンストラクタ
        public PetWindow()
        {
            InitializeComponent();

            // タイマーの設定
            InitializeTimer();
            // トレイアイコンの初期化
            InitializeNotifyIcon();
        }

        private void InitializeTimer()
        {
            timer = new DispatcherTimer();
            // With a 200 ms interval, the pet trails a moving window by about one tick.
            timer.Interval = TimeSpan.FromMilliseconds(200);
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        // タスクトレイアイコンの初期化
        private void InitializeNotifyIcon()
        {
            notifyIcon = new System.Windows.Forms.NotifyIcon();

            try
            {
                // The same bundled image that ViewIcon uses as its fallback.
                var bitmapImage = new BitmapImage(new Uri("pack://application:,,,/DeskPet;component/Resources/image.png"));
                using (var stream = new System.IO.MemoryStream())
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
                    encoder.Save(stream);
                    // The stream is rewound so the Bitmap reads the PNG from its start.
                    stream.Position = 0;

                    // The bundled PNG is turned into a GDI bitmap and then an icon handle, because
                    // NotifyIcon only takes a System.Drawing.Icon. The icon keeps its own copy of
                    // the handle, so the bitmap and the first handle are released here.
                    using (var bitmap = new System.Drawing.Bitmap(stream))
                    {
                        var icon = bitmap.GetHicon();
                        notifyIcon.Icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(icon).Clone();
                        DestroyIcon(icon);
                    }
                }
            }
            catch
            {
                // エラー時はデフォルトのアイコンを使用
                notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            }
            notifyIcon.Text = "DeskPet";
            notifyIcon.Visible = true;

            // ダブルクリックで表示を切り替え
            notifyIcon.DoubleClick += (sender, args) =>
            {
                // A visible pet is hidden and marked as hidden by the user. A hidden pet has the
                // mark cleared, is shown, and is placed on the current foreground window when that
                // window passes the usual position test.
                if (this.Visibility == Visibility.Visible)
                {
                    hideFlg = true;
                    this.Visibility = Visibility.Hidden;
                }
                else
                {
                    hideFlg = false;
                    this.Visibility = Visibility.Visible;
                    currentActiveWindow = GetForegroundWindow();
                    RECT rect;
                    GetWindowRect(currentActiveWindow, out rect);
                    if (rect.left > 0 || rect.top > 0)
                    {
                        this.Left = rect.left + imgLeft;
                        this.Top = rect.top + imgTop;
                    }
                }
            };

            // コンテキストメニューを作成
            CreateNotifyIconContextMenu();
        }

        // WPFメニュー項目のアクセスキー記法 ("(_A)") を WinForms ContextMenuStrip のアクセスキー記法 ("(&A)") に変換
        private string ConvertToWinFormsAccessKey(string wpfMenuText)
        {
            // A null or empty string is returned unchanged.
            if (string.IsNullOrEmpty(wpfMenuText))
            {
                return wpfMenuText;
            }
            // WPF形式: "メニュー(_X)" -> WinForms形式: "メニュー(&X)"
            string result = System.Text.RegularExpressions.Regex.Replace(wpfMenuText, @"\(_(.*?)\)", "(&$1)");
            // 残存する単独アンダースコアも変換
            return result.Replace("_", "&");
        }

        // ローカライズ文字列を取得
        private string GetLocalizedString(string key)
        {
            // Every menu string in this class is looked up through this method.
            return LocalizationHelper.GetString(key);
        }
    }
}
