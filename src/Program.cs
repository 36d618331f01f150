/*
 * GIFs are decoded into fully composed frames and played on a dispatcher timer, with other images
 * shown as a single still bitmap. Application startup sets per-monitor DPI awareness, enforces a
 * single instance with a named mutex, and initializes the settings path and UI language. It then
 * shows the pet window and saves settings when the Windows session ends. Error handlers are
 * installed in the App constructor, before anything else runs. They log unhandled exceptions to
 * error.log once per distinct signature and show at most a few localized dialogs. A separate
 * helper turns strings into Base64 DES ciphertext and back, using a key derived from a passphrase.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DeskPet;

/// <summary>
/// Each Load calls Stop first, so the previous timer is detached and its frames released before new
/// ones are decoded.
/// </summary>
public class AnimatedImageController
{
    private readonly System.Windows.Controls.Image target;
    /// <summary>
    /// Non-null only while a GIF with more than one frame is loaded.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? timer;
    /// <summary>
    /// Full-canvas bitmaps, one per GIF frame; delays is the parallel array of display times for
    /// the same indices.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource[]? frames;
    private TimeSpan[]? delays;
    private int currentFrame;

    /// <summary>
    /// For a GIF this is the logical canvas size, not the size of the first frame's patch.
    /// </summary>
    public int PixelWidth { get; private set; }
    public int PixelHeight { get; private set; }
    public bool IsAnimated => frames != null && frames.Length > 1;

    public AnimatedImageController(System.Windows.Controls.Image target)
    {
        this.target = target ?? throw new ArgumentNullException(nameof(target));
    }

    public void Load(Uri uri)
    {
        // Without this, an old timer could keep ticking and index into frames belonging to the new
        // image.
        Stop();

        // File URIs are judged by the extension of the local path, while other URIs such as pack
        // resources use a case-insensitive suffix check on the raw string.
        bool isGif = uri.IsFile
            ? string.Equals(System.IO.Path.GetExtension(uri.LocalPath), ".gif", StringComparison.OrdinalIgnoreCase)
            : uri.OriginalString.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);

        if (isGif)
        {
            // Any decoding failure falls back to the static path, which shows the first frame or
            // throws its own exception to the caller.
            try
            {
                LoadGif(uri);
                return;
            }
            catch
            {
            }
        }

        LoadStatic(uri);
    }

    /// <summary>
    /// The OnLoad cache reads the whole image at EndInit, so no file handle stays open. Freezing
    /// makes the bitmap immutable.
    /// </summary>
    private void LoadStatic(Uri uri)
    {
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = uri;
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.EndInit();
        if (bmp.CanFreeze)
        {
            bmp.Freeze();
        }

        PixelWidth = bmp.PixelWidth;
        PixelHeight = bmp.PixelHeight;
        target.Source = bmp;
    }

    private void LoadGif(Uri uri)
    {
        Stream stream;
        if (uri.IsFile)
        {
            // The file is read fully into memory so that nothing keeps it open after decoding.
            stream = new MemoryStream(System.IO.File.ReadAllBytes(uri.LocalPath));
        }
        else
        {
            var resource = System.Windows.Application.GetResourceStream(uri)
                ?? throw new FileNotFoundException(uri.ToString());
            stream = resource.Stream;
        }

        using (stream)
        {
            var decoder = new System.Windows.Media.Imaging.GifBitmapDecoder(
                stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

            BuildComposedFrames(decoder);
        }

        // A GIF with no frames throws on this index, which also sends Load to LoadStatic.
        PixelWidth = frames![0].PixelWidth;
        PixelHeight = frames[0].PixelHeight;

        currentFrame = 0;
        target.Source = frames[0];

        // A single-frame GIF gets no timer, so IsAnimated stays false and Resume does nothing.
        if (frames.Length > 1)
        {
            timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
            {
                Interval = delays![0]
            };
            timer.Tick += OnTick;
            timer.Start();
        }
    }

    /// <summary>
    /// GIF frames are usually partial patches. This replays them in order on one BGRA canvas,
    /// applies each frame's disposal method, and snapshots the canvas after every frame so each
    /// bitmap is a complete picture.
    /// </summary>
    private void BuildComposedFrames(System.Windows.Media.Imaging.GifBitmapDecoder decoder)
    {
        int frameCount = decoder.Frames.Count;

        int canvasW = 0;
        int canvasH = 0;
        try
        {
            if (decoder.Metadata is System.Windows.Media.Imaging.BitmapMetadata meta)
            {
                // The logical screen size from the file header; if the metadata is missing, these
                // stay 0 and are computed below.
                canvasW = ReadInt(meta, "/logscrdesc/Width", 0);
                canvasH = ReadInt(meta, "/logscrdesc/Height", 0);
            }
        }
        catch
        {
        }

        // Columns are left, top, width and height of each frame's patch on the canvas.
        var rects = new int[frameCount, 4];
        var disposals = new int[frameCount];
        for (int i = 0; i < frameCount; i++)
        {
            var meta = decoder.Frames[i].Metadata as System.Windows.Media.Imaging.BitmapMetadata;
            int left = ReadInt(meta, "/imgdesc/Left", 0);
            int top = ReadInt(meta, "/imgdesc/Top", 0);
            int w = decoder.Frames[i].PixelWidth;
            int h = decoder.Frames[i].PixelHeight;
            rects[i, 0] = left;
            rects[i, 1] = top;
            rects[i, 2] = w;
            rects[i, 3] = h;
            // GIF disposal codes say what happens after a frame is shown: 2 clears its area to
            // transparent, 3 restores the canvas to how it was before the frame, and any other
            // value leaves the canvas as is.
            disposals[i] = ReadInt(meta, "/grctlext/Disposal", 0);
        }

        // The fallback is the bounding box of all patches. For example, patches (0,0,40,30) and
        // (10,20,40,30) give a 50×50 canvas.
        if (canvasW <= 0 || canvasH <= 0)
        {
            for (int i = 0; i < frameCount; i++)
            {
                canvasW = Math.Max(canvasW, rects[i, 0] + rects[i, 2]);
                canvasH = Math.Max(canvasH, rects[i, 1] + rects[i, 3]);
            }
        }
        // A minimum of 1×1 keeps the buffer non-empty and gives BitmapSource.Create a valid size.
        if (canvasW <= 0)
        {
            canvasW = 1;
        }
        if (canvasH <= 0)
        {
            canvasH = 1;
        }

        // 4 bytes per Bgra32 pixel with no row padding, which matches the stride passed to Create
        // and CopyPixels.
        int stride = canvasW * 4;
        var canvas = new byte[stride * canvasH];
        byte[]? backup = null;
        // A frame's disposal takes effect only after it has been shown, so it is kept here and
        // applied before the next frame is drawn.
        int pendingDisposal = 0;
        int prevL = 0, prevT = 0, prevW = 0, prevH = 0;

        frames = new System.Windows.Media.Imaging.BitmapSource[frameCount];
        delays = new TimeSpan[frameCount];

        for (int i = 0; i < frameCount; i++)
        {
            if (i > 0)
            {
                switch (pendingDisposal)
                {
                    case 2:
                        ClearRect(canvas, stride, canvasW, canvasH, prevL, prevT, prevW, prevH);
                        break;
                    // Restores the copy taken just before the previous frame was drawn, undoing
                    // that frame.
                    case 3:
                        if (backup != null)
                        {
                            Buffer.BlockCopy(backup, 0, canvas, 0, canvas.Length);
                        }
                        break;
                }
            }

            // Saves the canvas before this frame draws, so the next iteration can restore it. The
            // canvas size never changes, so the buffer is allocated once and reused.
            if (disposals[i] == 3)
            {
                if (backup == null || backup.Length != canvas.Length)
                {
                    backup = new byte[canvas.Length];
                }
                Buffer.BlockCopy(canvas, 0, backup, 0, canvas.Length);
            }

            System.Windows.Media.Imaging.BitmapSource src = decoder.Frames[i];
            // Palette-based GIF frames are converted so that their byte layout matches the canvas.
            if (src.Format != System.Windows.Media.PixelFormats.Bgra32)
            {
                src = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                    src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            }

            int fw = src.PixelWidth;
            int fh = src.PixelHeight;
            int fstride = fw * 4;
            var fpixels = new byte[fstride * fh];
            src.CopyPixels(fpixels, fstride, 0);

            // Each frame's width and height come from the same decoder frame as rects[i,2] and
            // rects[i,3], so the patch and its rectangle agree.
            Composite(canvas, stride, canvasW, canvasH, fpixels, fstride, fw, fh, rects[i, 0], rects[i, 1]);

            // The canvas keeps changing, so every bitmap needs its own copy of the pixels.
            var snapshot = new byte[canvas.Length];
            Buffer.BlockCopy(canvas, 0, snapshot, 0, canvas.Length);

            // 96 DPI maps one pixel to one device-independent unit.
            var bmp = System.Windows.Media.Imaging.BitmapSource.Create(
                canvasW, canvasH, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, snapshot, stride);
            if (bmp.CanFreeze)
            {
                bmp.Freeze();
            }
            frames[i] = bmp;

            delays[i] = ReadFrameDelay(decoder.Frames[i]);

            // This frame's disposal and rectangle are used at the start of the next iteration.
            pendingDisposal = disposals[i];
            prevL = rects[i, 0];
            prevT = rects[i, 1];
            prevW = rects[i, 2];
            prevH = rects[i, 3];
        }
    }

    /// <summary>
    /// Returns defaultValue when metadata is null, the query is absent, the value is null, or the
    /// query or conversion throws. Convert.ToInt32 accepts the small integer types that metadata
    /// queries return.
    /// </summary>
    private static int ReadInt(System.Windows.Media.Imaging.BitmapMetadata? meta, string query, int defaultValue)
    {
        if (meta == null)
        {
            return defaultValue;
        }
        try
        {
            if (meta.ContainsQuery(query))
            {
                var value = meta.GetQuery(query);
                if (value != null)
                {
                    return Convert.ToInt32(value);
                }
            }
        }
        catch
        {
        }
        return defaultValue;
    }

    /// <summary>
    /// The GIF delay is in hundredths of a second. Values 0 and 1 become 10, so 5 gives 50 ms and 0
    /// gives 100 ms.
    /// </summary>
    private static TimeSpan ReadFrameDelay(System.Windows.Media.Imaging.BitmapFrame frame)
    {
        var meta = frame.Metadata as System.Windows.Media.Imaging.BitmapMetadata;
        int ms = ReadInt(meta, "/grctlext/Delay", 10);
        if (ms < 2)
        {
            ms = 10;
        }
        return TimeSpan.FromMilliseconds(ms * 10);
    }

    /// <summary>
    /// Clips the rectangle to the canvas, then zeroes each row, which makes it transparent. For
    /// example, x=-5 and w=10 on a 100-wide canvas clear columns 0 to 4, which is 20 bytes per row.
    /// A rectangle lying entirely off the canvas clears nothing.
    /// </summary>
    private static void ClearRect(byte[] canvas, int stride, int canvasW, int canvasH, int x, int y, int w, int h)
    {
        int x0 = Math.Max(0, x);
        int y0 = Math.Max(0, y);
        int x1 = Math.Min(canvasW, x + w);
        int y1 = Math.Min(canvasH, y + h);
        int rowBytes = (x1 - x0) * 4;
        if (rowBytes <= 0)
        {
            return;
        }
        for (int row = y0; row < y1; row++)
        {
            Array.Clear(canvas, row * stride + x0 * 4, rowBytes);
        }
    }

    /// <summary>
    /// Clips the patch to the canvas, then copies every pixel whose alpha is not zero, including
    /// its alpha, without blending. Fully transparent pixels leave the canvas underneath visible.
    /// For example, frameTop=-3 gives rowStart=3, which skips the three rows above the canvas.
    /// </summary>
    private static void Composite(
        byte[] canvas, int canvasStride, int canvasW, int canvasH,
        byte[] frame, int frameStride, int frameW, int frameH,
        int frameLeft, int frameTop)
    {
        int rowStart = Math.Max(0, -frameTop);
        int colStart = Math.Max(0, -frameLeft);
        int rowEnd = Math.Min(frameH, canvasH - frameTop);
        int colEnd = Math.Min(frameW, canvasW - frameLeft);

        for (int fy = rowStart; fy < rowEnd; fy++)
        {
            int cy = frameTop + fy;
            int fOffset = fy * frameStride;
            int cOffset = cy * canvasStride;
            for (int fx = colStart; fx < colEnd; fx++)
            {
                int fi = fOffset + fx * 4;
                byte a = frame[fi + 3];
                if (a == 0)
                {
                    continue;
                }
                int ci = cOffset + (frameLeft + fx) * 4;
                canvas[ci] = frame[fi];
                canvas[ci + 1] = frame[fi + 1];
                canvas[ci + 2] = frame[fi + 2];
                canvas[ci + 3] = a;
            }
        }
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (frames == null || frames.Length == 0)
        {
            return;
        }
        // Wraps to the start, so with 3 frames index 2 is followed by 0.
        currentFrame = (currentFrame + 1) % frames.Length;
        target.Source = frames[currentFrame];
        if (timer != null)
        {
            // The interval is reset on every tick, so each frame stays on screen for its own
            // delay.
            timer.Interval = delays![currentFrame];
        }
    }

    /// <summary>
    /// Keeps the frames and the current index, so Resume continues from the frame that was showing.
    /// </summary>
    public void Pause()
    {
        if (timer != null && timer.IsEnabled)
        {
            timer.Stop();
        }
    }

    /// <summary>
    /// Only restarts a stopped timer for a loaded multi-frame GIF.
    /// </summary>
    public void Resume()
    {
        if (timer != null && !timer.IsEnabled && frames != null && frames.Length > 1)
        {
            timer.Start();
        }
    }

    /// <summary>
    /// target.Source is left as is, so the last image shown stays visible after Stop.
    /// </summary>
    public void Stop()
    {
        if (timer != null)
        {
            timer.Stop();
            timer.Tick -= OnTick;
            timer = null;
        }
        frames = null;
        delays = null;
        currentFrame = 0;
    }
}

/// <summary>
/// App.xaml の相互作用ロジック
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Holds the single-instance mutex for the process lifetime. It stays null in a second
    /// instance, so OnExit releases nothing there.
    /// </summary>
    static Mutex? mutex = null;

    /// <summary>
    /// モニター DPI 対応の API SetProcessDpiAwareness を呼び出す（Win8.1 以上）。
    /// </summary>
    private enum ProcessDpiAwareness
    {
        /// <summary>
        /// These members are passed to the native call as integers 0, 1 and 2, so their order must
        /// stay as is.
        /// </summary>
        Process_DPI_Unaware,
        Process_System_DPI_Aware,
        Process_Per_Monitor_DPI_Aware
    }

    /// <summary>
    /// This export does not exist before Windows 8.1, which is why the call is version-checked and
    /// wrapped in try.
    /// </summary>
    [DllImport("shcore.dll")]
    private static extern int SetProcessDpiAwareness(ProcessDpiAwareness awareness);

    /// <summary>
    /// アプリケーションの初期化
    /// </summary>
    public App()
    {
        // The handlers are installed before startup so that exceptions during startup are logged
        // too. The lambda reads Program.language when a dialog is shown; before Initialize runs,
        // that field is still null, and the dialog then uses the current UI culture.
        ErrorReporter.InstallWpf(this, "DeskPet", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"LormeRia\DeskPet"), () => Program.language);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            if (Environment.OSVersion.Version >= new Version(6, 3, 0))
            {
                // The return value is ignored; for example, the call fails if awareness has
                // already been set for the process.
                SetProcessDpiAwareness(ProcessDpiAwareness.Process_Per_Monitor_DPI_Aware);
            }
        }
        catch (Exception)
        {
        }
        //排他チェック
        mutex = new Mutex(true, "DeskPetWPF", out bool createNew);
        // Another process already holds the mutex. This instance releases its handle without
        // owning it and exits before Initialize, so the settings are not touched.
        if (!createNew)
        {
            mutex.Dispose();
            mutex = null;
            System.Windows.MessageBox.Show(LocalizationHelper.GetString("AlreadyRunning"), "DeskPet", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Must run before PetWindow is created, because it sets settingFile and language.
        Program.Initialize();

        base.OnStartup(e);
        var mainWindow = new PetWindow();
        mainWindow.Show();

        // Windows シャットダウン/サインアウト時に、終了フローを経由せず設定を保存する。
        this.SessionEnding += (_, __) =>
        {
            // Exceptions are swallowed so that a failed save does not disrupt the session ending.
            try { mainWindow.SaveSettings(); } catch (Exception) { }
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // OnExit runs on the same dispatcher thread as OnStartup, which is the thread that owns
        // the mutex.
        mutex?.ReleaseMutex();
        base.OnExit(e);
    }
}

public static class Program
{
    /// <summary>
    /// ローカルフォルダ
    /// </summary>
    private static string localAppFolder;
    /// <summary>
    /// 設定ファイル
    /// </summary>
    public static string settingFile;
    /// <summary>
    /// 言語
    /// </summary>
    public static string language;

    /// <summary>
    /// ゲーム全体の初期化処理です
    /// </summary>
    public static void Initialize()
    {
        // Nested folders are created in one CreateDirectory call if they are missing.
        localAppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"LormeRia\DeskPet\");
        if (!Directory.Exists(localAppFolder))
        {
            Directory.CreateDirectory(localAppFolder);
        }
        settingFile = Path.Combine(localAppFolder, "setting.xml");

        // Only exactly "ja-JP" selects Japanese. Every other culture gets "", the invariant
        // culture, so resource lookups use the neutral resources.
        if (CultureInfo.CurrentCulture.IetfLanguageTag == "ja-JP")
        {
            language = "ja-JP";
        }
        else
        {
            language = "";
        }
        Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
        LicenseService.Initialize();
    }
}

/// <summary>
/// Uses DES, with both the key and the IV derived from the same passphrase bytes. Ciphertext
/// travels as Base64, and DecryptString only reverses EncryptString with the same passphrase.
/// </summary>
public static class ClassEncrypt
{
    /// <summary>
    /// 文字列を暗号化します
    /// </summary>
    /// <param name="str">文字列</param>
    /// <param name="key">キー</param>
    /// <returns>暗号化後文字列</returns>
    public static string EncryptString(string str, string key)
    {
        var b = Encoding.UTF8.GetBytes(str);
        using (var cryptProvider = System.Security.Cryptography.DES.Create())
        {
            var tmpByte = Encoding.UTF8.GetBytes(key);
            // DES uses 8-byte keys and IVs, so the key and IV end up identical. For example, "abc"
            // becomes 61 62 63 00 00 00 00 00.
            var iv = ResizeBytesArray(tmpByte, cryptProvider.IV.Length);
            var encryptKey = ResizeBytesArray(tmpByte, cryptProvider.Key.Length);
            cryptProvider.Key = encryptKey;
            cryptProvider.IV = iv;
            using (var ms = new MemoryStream())
            {
                using (var encStream = cryptProvider.CreateEncryptor())
                {
                    using (var cs = new System.Security.Cryptography.CryptoStream(ms, encStream, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        cs.Write(b, 0, b.Length);
                        // FlushFinalBlock writes the last padded block; reading ms before it would
                        // drop that block.
                        cs.FlushFinalBlock();

                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
        }
    }

    /// <summary>
    /// 文字列を暗号解読します
    /// </summary>
    /// <param name="str">文字列</param>
    /// <param name="key">キー</param>
    /// <returns>暗号解読後文字列</returns>
    public static string DecryptString(string str, string key)
    {
        // Invalid Base64 throws FormatException. A wrong passphrase usually fails the padding
        // check with a CryptographicException and may otherwise return garbled text.
        using (var cryptProvider = System.Security.Cryptography.DES.Create())
        {
            var tmpByte = Encoding.UTF8.GetBytes(key);
            var iv = ResizeBytesArray(tmpByte, cryptProvider.IV.Length);
            var encryptKey = ResizeBytesArray(tmpByte, cryptProvider.Key.Length);
            cryptProvider.Key = encryptKey;
            cryptProvider.IV = iv;
            byte[] b = Convert.FromBase64String(str);

            using (var ms = new MemoryStream(b))
            {
                using (var encStream = cryptProvider.CreateDecryptor())
                {
                    using (var cs = new System.Security.Cryptography.CryptoStream(ms, encStream, System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        using (var sr = new StreamReader(cs, Encoding.UTF8))
                        {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// byte[]のサイズを変更します
    /// </summary>
    /// <param name="bytes">変更対象のbyte配列</param>
    /// <param name="newSize">大きさ</param>
    /// <returns>サイズ変更後の配列</returns>
    private static byte[] ResizeBytesArray(byte[] bytes, int newSize)
    {
        var newBytes = new byte[newSize];
        if (bytes.Length <= newSize)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                newBytes[i] = bytes[i];
            }
        }
        else
        {
            int j = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                newBytes[j++] ^= bytes[i];
                if (j >= newBytes.Length)
                {
                    j = 0;
                }
            }
        }
        return newBytes;
    }
}

/// <summary>
/// 集約例外ハンドラと error.log への記録。
/// </summary>
internal static class ErrorReporter
{
    /// <summary>
    /// The log is deleted, not rotated, once it is over 512 KiB, and the new entry starts a fresh
    /// file.
    /// </summary>
    private const long LogMaxBytes = 512 * 1024;
    private const int MaxDialogs = 3;
    /// <summary>
    /// Dispatcher exceptions tolerated after the main window has loaded; the next one shuts the
    /// application down.
    /// </summary>
    private const int MaxHandledErrors = 500;

    /// <summary>
    /// Signatures already logged. The set also serves as the lock that guards _dialogCount.
    /// </summary>
    private static readonly HashSet<string> Reported = new();

    private static string _appName = "";
    private static string _logPath = "";

    private static int _dialogCount;
    private static int _handledCount;

    /// <summary>エラーダイアログの表示言語を返す。</summary>
    private static Func<string>? _languageProvider;
    private static Action<string, string>? _showDialog;

    /// <summary>
    /// Returns 0 on success and a nonzero code when the process has no package identity.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref int length, StringBuilder name);

    private static void Configure(string appName, string logFolder, Func<string>? languageProvider, Action<string, string> showDialog)
    {
        _appName = appName;
        _logPath = Path.Combine(logFolder, "error.log");
        _languageProvider = languageProvider;
        _showDialog = showDialog;
    }

    private static bool CountHandledAndCheckLimit()
    {
        // Interlocked keeps the count exact when several threads report at once; this returns true
        // from the 501st call on.
        return Interlocked.Increment(ref _handledCount) > MaxHandledErrors;
    }

    public static void Report(string source, object? exceptionObject)
    {
        // Log returns false for a signature it has already seen, so a repeated error neither logs
        // again nor shows another dialog.
        if (!Log(source, exceptionObject))
        {
            return;
        }
        // The dialog slot is reserved under the lock, so concurrent reports cannot show more than
        // MaxDialogs. The modal box is shown outside the lock, so other threads can keep logging
        // meanwhile.
        lock (Reported)
        {
            if (_dialogCount >= MaxDialogs)
            {
                return;
            }
            _dialogCount++;
        }
        try
        {
            var (message, hint) = Strings.Get(SafeLanguage());
            string text = message + "\n\n" + DisplayPath() + "\n\n" + hint;
            _showDialog?.Invoke(_appName, text);
        }
        catch
        {
            // ダイアログは補助。
        }
    }

    /// <summary>
    /// Returns true when an entry was written or when writing failed, and false only for
    /// duplicates. The signature is recorded before writing, so a failed write still counts as
    /// reported.
    /// </summary>
    public static bool Log(string source, object? exceptionObject)
    {
        try
        {
            Exception? exception = exceptionObject as Exception;
            string body = exception?.ToString() ?? exceptionObject?.ToString() ?? "(no exception object)";
            // StackTrace is null for an exception that was never thrown, which gives an empty
            // first frame.
            string firstFrame = exception?.StackTrace?.Split('\n')[0] ?? "";
            // The signature is type, message and top stack line, so the same error from the same
            // place is logged once however often it recurs.
            string signature = exception == null
                ? body
                : exception.GetType().FullName + "|" + exception.Message + "|" + firstFrame;
            lock (Reported)
            {
                if (!Reported.Add(signature))
                {
                    return false;
                }
            }

            string dir = Path.GetDirectoryName(_logPath)!;
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            if (File.Exists(_logPath) && new FileInfo(_logPath).Length > LogMaxBytes)
            {
                File.Delete(_logPath);
            }

            var sb = new StringBuilder();
            sb.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + "] " + source
                + " (v" + typeof(ErrorReporter).Assembly.GetName().Version
                + ", " + Environment.OSVersion.VersionString + ")");
            sb.AppendLine(body);
            sb.AppendLine();
            File.AppendAllText(_logPath, sb.ToString(), Encoding.UTF8);
            return true;
        }
        catch
        {
            // ログ記録失敗でアプリが新たに不安定になってはならない
            return true;
        }
    }

    private static string SafeLanguage()
    {
        try
        {
            // A provider that throws or returns null yields "", which Strings.Normalize turns into
            // the current UI culture.
            return _languageProvider?.Invoke() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Packaged apps have LocalAppData writes redirected under
    /// Packages\&lt;family&gt;\LocalCache\Local. When the log exists at that redirected location,
    /// that path is shown; otherwise the configured path is shown.
    /// </summary>
    private static string DisplayPath()
    {
        try
        {
            string packageFamilyName = PackageFamilyName();
            if (packageFamilyName.Length > 0)
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string relative = Path.GetRelativePath(localAppData, _logPath);
                // A relative path that starts with ".." or is still rooted, such as one on another
                // drive, lies outside LocalAppData and is not redirected.
                if (!relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative))
                {
                    string realPath = Path.Combine(localAppData, "Packages", packageFamilyName, "LocalCache", "Local", relative);
                    if (File.Exists(realPath))
                    {
                        return realPath;
                    }
                }
            }
        }
        catch
        {
            // 実際のパスを求められない場合は、元のパスへ戻す。
        }
        return _logPath;
    }

    private static string PackageFamilyName()
    {
        try
        {
            // A package family name longer than the buffer makes the call fail, which yields "".
            int length = 256;
            var package = new StringBuilder(length);
            return GetCurrentPackageFamilyName(ref length, package) == 0 ? package.ToString() : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// WPF アプリケーションに例外ハンドラを登録する。
    /// </summary>
    public static void InstallWpf(Application app, string appName, string logFolder, Func<string>? languageProvider)
    {
        Configure(appName, logFolder, languageProvider, (title, message) => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error));
        // Marking the exception handled keeps the app running. It shuts down with code 1 if the
        // main window has not loaded yet, and in that case the short-circuit skips counting;
        // otherwise it shuts down once the handled count passes the limit.
        app.DispatcherUnhandledException += (_, e) =>
        {
            Report("DispatcherUnhandledException", e.Exception);
            e.Handled = true;
            if (app.MainWindow is not { IsLoaded: true } || CountHandledAndCheckLimit())
            {
                app.Shutdown(1);
            }
        };
        // This event does not let the process continue, so it only logs and shows a dialog.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report("UnhandledException", e.ExceptionObject);
        // Task exceptions are only logged, never shown, and are marked observed so they are not
        // raised again.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log("UnobservedTaskException", e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>言語別のダイアログ文言テーブル</summary>
    private static class Strings
    {
        public static (string message, string hint) Get(string languageCode)
        {
            string code = Normalize(languageCode);
            // Any code missing from the table falls back to English.
            return Table.TryGetValue(code, out var text) ? text : Table["en"];
        }

        /// <summary>
        /// Examples: "zh_Hant_HK" becomes zh-TW, "zh-SG" becomes zh-CN, "nn-NO" becomes nb, and
        /// "pt-BR" becomes pt. An empty code uses CurrentUICulture.Name; when that is the invariant
        /// "", the result is "" and Get falls back to English.
        /// </summary>
        private static string Normalize(string languageCode)
        {
            string value = string.IsNullOrWhiteSpace(languageCode)
                ? CultureInfo.CurrentUICulture.Name
                : languageCode.Trim();
            value = value.Replace('_', '-').ToLowerInvariant();
            if (value.StartsWith("zh", StringComparison.Ordinal))
            {
                return value.Contains("tw") || value.Contains("hk") || value.Contains("mo") || value.Contains("hant")
                    ? "zh-TW" : "zh-CN";
            }
            if (value == "no" || value.StartsWith("nb", StringComparison.Ordinal) || value.StartsWith("nn", StringComparison.Ordinal))
            {
                return "nb";
            }
            int separator = value.IndexOf('-');
            return separator > 0 ? value[..separator] : value;
        }

        /// <summary>
        /// Lookup is case-sensitive. Keys are lowercase because Normalize lowercases, except the
        /// two zh keys, which Normalize returns in exactly this case.
        /// </summary>
        private static readonly Dictionary<string, (string message, string hint)> Table = new()
        {
            ["ja"] = ("予期しないエラーが発生しました。詳細を次のファイルに記録しました。",
                      "このエラーが繰り返し発生する場合は、上のファイルを添えて作者にお知らせください。"),
            ["en"] = ("An unexpected error occurred. Details were saved to the following file.",
                      "If this error keeps occurring, please send the file above to the author."),
            ["de"] = ("Es ist ein unerwarteter Fehler aufgetreten. Details wurden in der folgenden Datei gespeichert.",
                      "Wenn dieser Fehler wiederholt auftritt, senden Sie bitte die oben genannte Datei an den Autor."),
            ["fr"] = ("Une erreur inattendue s'est produite. Les détails ont été enregistrés dans le fichier suivant.",
                      "Si cette erreur se reproduit, veuillez envoyer le fichier ci-dessus à l'auteur."),
            ["es"] = ("Se ha producido un error inesperado. Los detalles se han guardado en el siguiente archivo.",
                      "Si el error se repite, envíe el archivo anterior al autor."),
            ["pt"] = ("Ocorreu um erro inesperado. Os detalhes foram salvos no seguinte arquivo.",
                      "Se o erro continuar a ocorrer, envie o arquivo acima ao autor."),
            ["it"] = ("Si è verificato un errore imprevisto. I dettagli sono stati salvati nel file seguente.",
                      "Se l'errore si ripete, invia il file indicato sopra all'autore."),
            ["ko"] = ("예기치 않은 오류가 발생했습니다. 자세한 내용을 다음 파일에 기록했습니다.",
                      "이 오류가 반복되면 위 파일을 첨부하여 개발자에게 알려 주세요."),
            ["nl"] = ("Er is een onverwachte fout opgetreden. De details zijn opgeslagen in het volgende bestand.",
                      "Als deze fout zich blijft voordoen, stuur dan het bovenstaande bestand naar de auteur."),
            ["pl"] = ("Wystąpił nieoczekiwany błąd. Szczegóły zapisano w poniższym pliku.",
                      "Jeśli błąd będzie się powtarzał, wyślij powyższy plik autorowi."),
            ["sv"] = ("Ett oväntat fel inträffade. Detaljer har sparats i följande fil.",
                      "Om felet upprepas, skicka filen ovan till utvecklaren."),
            ["nb"] = ("Det oppstod en uventet feil. Detaljer er lagret i følgende fil.",
                      "Hvis feilen gjentar seg, send filen ovenfor til utvikleren."),
            ["da"] = ("Der opstod en uventet fejl. Detaljer er gemt i følgende fil.",
                      "Hvis fejlen gentager sig, bedes du sende filen ovenfor til udvikleren."),
            ["fi"] = ("Tapahtui odottamaton virhe. Tiedot tallennettiin seuraavaan tiedostoon.",
                      "Jos virhe toistuu, lähetä yllä oleva tiedosto ohjelman tekijälle."),
            ["cs"] = ("Došlo k neočekávané chybě. Podrobnosti byly uloženy do následujícího souboru.",
                      "Pokud se chyba opakuje, pošlete výše uvedený soubor autorovi."),
            ["tr"] = ("Beklenmeyen bir hata oluştu. Ayrıntılar aşağıdaki dosyaya kaydedildi.",
                      "Bu hata tekrar ederse, yukarıdaki dosyayı yazara gönderin."),
            ["zh-CN"] = ("发生了意外错误。详细信息已保存到以下文件。", "如果此错误反复出现，请将上述文件发送给作者。"),
            ["zh-TW"] = ("發生了未預期的錯誤。詳細資訊已儲存至下列檔案。", "如果此錯誤反覆發生，請將上述檔案傳送給作者。"),
        };
    }
}
