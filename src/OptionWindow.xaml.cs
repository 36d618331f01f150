/*
 * Lets the user choose the pet's image (the built-in resource or a file), its scale and pixel
 * offset, the UI language and startup registration, and draws a mock desktop preview of the
 * result. Scale and offset are edited as working copies taken from the pet window, changed by the
 * slider, mouse drag, hold-to-move buttons and auto-fit, and written back only on OK before
 * SaveSettings. Most handlers end in ShowPreview, which rebuilds the whole canvas, either directly
 * or by setting SliderScale.Value so that SliderScale_ValueChanged does it. The isFormLoaded flag
 * keeps handlers inert while Window_Loaded fills in the controls, and the customRestore fields
 * keep the custom-image layout across switches to the default image and back.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfGroupBox = System.Windows.Controls.GroupBox;
using WpfImage = System.Windows.Controls.Image;
using WpfLabel = System.Windows.Controls.Label;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPoint = System.Windows.Point;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfSlider = System.Windows.Controls.Slider;
using WpfTabControl = System.Windows.Controls.TabControl;
using WpfTabItem = System.Windows.Controls.TabItem;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace DeskPet
{
    public partial class OptionWindow : Window
    {
        /// <summary>
        /// Owning pet window: it supplies the starting values and receives them on OK, and its file
        /// path decides the initial image mode.
        /// </summary>
        private PetWindow petWindow;
        /// <summary>
        /// Offset in pixels of the image's top-left corner from the mock window's top-left corner
        /// in the preview.
        /// </summary>
        private int imgLeft;
        private int imgTop;
        /// <summary>
        /// Scale factor where 1 means 100%; the slider shows it multiplied by 100.
        /// </summary>
        private double imgScale;
        /// <summary>
        /// Stays false until Window_Loaded ends, because setting control values there raises their
        /// changed events; while it is false, handlers that check it return without touching state.
        /// </summary>
        private bool isFormLoaded = false;
        /// <summary>
        /// Guards against the language handler being re-entered while it runs.
        /// </summary>
        private bool isLangChanging = false;
        private DispatcherTimer moveTimer;
        private string moveDirection;
        /// <summary>
        /// A value of -1 or less means no custom layout is stored; RadioImageFile_Checked restores
        /// only when it is greater than 0.
        /// </summary>
        private double customRestoreScale = -1;

        private bool isDragging = false;
        /// <summary>
        /// Canvas position at mouse press; with the two offsets below, each drag move is measured
        /// from the press rather than from the last move.
        /// </summary>
        private WpfPoint clickPosition;
        private int dragStartLeft;
        private int dragStartTop;

        /// <summary>
        /// The image placed on the preview canvas; ShowPreview replaces it on each rebuild that
        /// finds an image to show.
        /// </summary>
        private WpfImage petImageInPreview;

        /// <summary>
        /// Drives the preview image; it is stopped before each rebuild and on close so an old
        /// controller does not keep running.
        /// </summary>
        private AnimatedImageController previewController;

        private int customRestoreLeft;
        private int customRestoreTop;

        public OptionWindow(PetWindow parent)
        {
            InitializeComponent();
            // Working values are copied here so that Cancel leaves the pet window untouched.
            petWindow = parent;
            imgLeft = petWindow.imgLeft;
            imgTop = petWindow.imgTop;
            imgScale = petWindow.imgScale;

            // Store custom restore state if a custom image is already active
            if (System.IO.File.Exists(parent.iconFilePath))
            {
                // Seeding the restore state with the current layout means switching to the default
                // image and back returns to it instead of auto-fitting again.
                customRestoreScale = imgScale;
                customRestoreLeft = imgLeft;
                customRestoreTop = imgTop;
            }

            InitializeMoveTimer();
        }

        /// <summary>
        /// The timer is only created here; BtnMove_MouseDown starts it and BtnMove_MouseUp stops
        /// it, so holding a move button steps the image at most once per 10 ms.
        /// </summary>
        private void InitializeMoveTimer()
        {
            moveTimer = new DispatcherTimer();
            moveTimer.Interval = TimeSpan.FromMilliseconds(10);
            moveTimer.Tick += MoveTimer_Tick;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Initial state
            if (System.IO.File.Exists(petWindow.iconFilePath))
            {
                // This raises RadioImageFile_Checked, but isFormLoaded is still false, so no
                // restore or auto-fit runs.
                RadioImageFile.IsChecked = true;
                TextBoxFile.Text = petWindow.iconFilePath;
            }
            else
            {
                RadioDefault.IsChecked = true;
            }

            imgLeft = petWindow.imgLeft;
            imgTop = petWindow.imgTop;

            // Because isFormLoaded is false, SliderScale_ValueChanged ignores this, so imgScale is
            // not re-derived and the preview is drawn once, below.
            SliderScale.Value = imgScale * 100;

            // Index 1 stands for ja-JP and index 0 for every other value;
            // ComboLanguage_SelectionChanged uses the same mapping in reverse.
            if (Program.language == "ja-JP")
            {
                ComboLanguage.SelectedIndex = 1;
            }
            else
            {
                ComboLanguage.SelectedIndex = 0;
            }

            ShowPreview();

            // Startup state
            CheckBoxStartup.IsChecked = StartupHelper.IsRegistered();

            isFormLoaded = true;
        }

        /// Shrinks the image so it fits within 250x200 pixels and places it over
        /// the top-left corner of the window. Called when a custom image is
        /// (re)chosen. The calculated scale/position may still be changed by the
        /// user afterwards.
        private void ApplyAutoFit(int rawW, int rawH)
        {
            if (rawW <= 0 || rawH <= 0) return;

            // Starting from the current scale lets an image that already fits keep it; only
            // oversized images are shrunk.
            double s = imgScale;

            // Shrink to fit within 250px/200px
            if (rawW * s > 250 || rawH * s > 200)
            {
                // Example: a 1000x400 image at scale 1 exceeds 250, so s = min(0.25, 0.5) = 0.25,
                // giving left = -round(125) = -125 and top = -round(80) = -80; half the scaled
                // width sits left of the window edge and 80% of the height above it.
                s = Math.Min(250.0 / rawW, 200.0 / rawH);
                s = Math.Round(s * 100) / 100.0;    // Storage resolution is 1/100
                if (s < 0.1) s = 0.1;
            }

            // Position relative to the window's top-left corner
            imgScale = s;
            imgLeft = -(int)Math.Round(rawW * s * 0.5);
            imgTop = -(int)Math.Round(rawH * s * 0.8);

            // Changing SliderScale.Value refreshes the preview; otherwise refresh it here
            double pct = Math.Round(s * 100);
            // On the slider path imgScale is set again as Value / 100, which equals s because s
            // was already rounded to hundredths.
            if (Math.Abs(SliderScale.Value - pct) > 0.01)
            {
                SliderScale.Value = pct;
            }
            else if (isFormLoaded)
            {
                ShowPreview();
            }
        }

        /// <summary>
        /// Builds the whole preview from the current fields: wallpaper background, a mock window,
        /// then the pet image at the offset. It runs on every change, including each move-timer
        /// tick.
        /// </summary>
        private void ShowPreview()
        {
            previewController?.Stop();
            previewController = null;

            PreviewCanvas.Children.Clear();

            // Canvas position of the mock window; imgLeft and imgTop are measured from here, and
            // the drag handler repeats these two numbers, so both places must change together.
            int offsetX = 70;
            int offsetY = 200;

            // Desktop wallpaper
            try
            {
                // The current user's wallpaper path is read from the registry; a missing key, an
                // empty value, a missing file or any exception falls back to a flat blue.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Control Panel\Desktop");
                string wallpaper = key?.GetValue("WallPaper")?.ToString();
                key?.Close();
                if (!string.IsNullOrEmpty(wallpaper) && System.IO.File.Exists(wallpaper))
                {
                    PreviewCanvas.Background = new ImageBrush(new BitmapImage(new Uri(wallpaper)))
                    {
                        Stretch = Stretch.Fill
                    };
                }
                else
                {
                    PreviewCanvas.Background = new SolidColorBrush(Color.FromRgb(176, 205, 229));
                }
            }
            catch
            {
                PreviewCanvas.Background = new SolidColorBrush(Color.FromRgb(176, 205, 229));
            }

            // Mock window 300x200 with a 30 px title bar; the 45 px close box starts at 255 so it
            // ends at the right edge.
            Border windowBorder = new Border
            {
                Width = 300,
                Height = 200,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                BorderThickness = new Thickness(1)
            };
            Canvas.SetLeft(windowBorder, offsetX);
            Canvas.SetTop(windowBorder, offsetY);
            PreviewCanvas.Children.Add(windowBorder);

            Border titleBar = new Border
            {
                Width = 300,
                Height = 30,
                Background = new SolidColorBrush(Color.FromRgb(0, 120, 215))
            };
            Canvas.SetLeft(titleBar, offsetX);
            Canvas.SetTop(titleBar, offsetY);
            PreviewCanvas.Children.Add(titleBar);

            var windowTitle = new WpfTextBlock
            {
                Text = GetLocalizedString("PreviewWindowTitle"),
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Margin = new Thickness(10, 7, 0, 0)
            };
            Canvas.SetLeft(windowTitle, offsetX);
            Canvas.SetTop(windowTitle, offsetY);
            PreviewCanvas.Children.Add(windowTitle);

            var closeBtn = new Border
            {
                Width = 45,
                Height = 30,
                Child = new WpfTextBlock
                {
                    Text = "✕",
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 14
                }
            };
            Canvas.SetLeft(closeBtn, offsetX + 255);
            Canvas.SetTop(closeBtn, offsetY);
            PreviewCanvas.Children.Add(closeBtn);

            // The transform origin (0,0) scales from the top-left corner, so imgLeft and imgTop
            // keep marking that corner at every scale.
            if (RadioDefault.IsChecked == true)
            {
                petImageInPreview = new WpfImage
                {
                    Stretch = Stretch.None,
                    RenderTransform = new System.Windows.Media.ScaleTransform(imgScale, imgScale),
                    RenderTransformOrigin = new WpfPoint(0, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                previewController = new AnimatedImageController(petImageInPreview);
                previewController.Load(new System.Uri(
                    "pack://application:,,,/Resources/image.png"));
                // Handlers are attached to each new image; the old one is dropped with the cleared
                // canvas children.
                petImageInPreview.MouseLeftButtonDown += PetImage_MouseLeftButtonDown;
                petImageInPreview.MouseLeftButtonUp += PetImage_MouseLeftButtonUp;
                petImageInPreview.MouseMove += PetImage_MouseMove;
                Canvas.SetLeft(petImageInPreview, offsetX + imgLeft);
                Canvas.SetTop(petImageInPreview, offsetY + imgTop);
                PreviewCanvas.Children.Add(petImageInPreview);

                BtnUp.IsEnabled = true;
                BtnRight.IsEnabled = true;
                BtnLeft.IsEnabled = true;
                BtnDown.IsEnabled = true;
            }
            else if (!string.IsNullOrEmpty(TextBoxFile.Text) &&
                     System.IO.File.Exists(TextBoxFile.Text))
            {
                // If loading the file throws, the image is not added, the controller is stopped
                // and the move buttons are disabled.
                try
                {
                    petImageInPreview = new WpfImage
                    {
                        Stretch = Stretch.None,
                        RenderTransform = new System.Windows.Media.ScaleTransform(imgScale, imgScale),
                        RenderTransformOrigin = new WpfPoint(0, 0),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    previewController = new AnimatedImageController(petImageInPreview);
                    previewController.Load(new System.Uri(TextBoxFile.Text));
                    petImageInPreview.MouseLeftButtonDown += PetImage_MouseLeftButtonDown;
                    petImageInPreview.MouseLeftButtonUp += PetImage_MouseLeftButtonUp;
                    petImageInPreview.MouseMove += PetImage_MouseMove;
                    Canvas.SetLeft(petImageInPreview, offsetX + imgLeft);
                    Canvas.SetTop(petImageInPreview, offsetY + imgTop);
                    PreviewCanvas.Children.Add(petImageInPreview);

                    BtnUp.IsEnabled = true;
                    BtnRight.IsEnabled = true;
                    BtnLeft.IsEnabled = true;
                    BtnDown.IsEnabled = true;
                }
                catch
                {
                    previewController?.Stop();
                    previewController = null;
                    BtnUp.IsEnabled = false;
                    BtnRight.IsEnabled = false;
                    BtnLeft.IsEnabled = false;
                    BtnDown.IsEnabled = false;
                }
            }
            else
            {
                // Neither a default nor a usable file is selected, so there is nothing to move.
                BtnUp.IsEnabled = false;
                BtnRight.IsEnabled = false;
                BtnLeft.IsEnabled = false;
                BtnDown.IsEnabled = false;
            }

            // Runs last so every rebuild also refreshes all texts, including the scale percent;
            // the language handler relies on this.
            UpdateLocalization();
        }

        /// <summary>
        /// Starts a drag from the current offset. Capturing the mouse keeps MouseMove and MouseUp
        /// coming even when the cursor leaves the image, and Handled stops the press from bubbling
        /// further.
        /// </summary>
        private void PetImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (petImageInPreview != null)
            {
                isDragging = true;
                clickPosition = e.GetPosition(PreviewCanvas);
                dragStartLeft = imgLeft;
                dragStartTop = imgTop;

                petImageInPreview.CaptureMouse();
                e.Handled = true;
            }
        }

        private void PetImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                isDragging = false;
                petImageInPreview.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Example: press at (100,50) with offset (-125,-80), then move to (130,40): dx = 30 and dy
        /// = -10, so the offset becomes (-95,-90). The cast truncates toward zero.
        /// </summary>
        private void PetImage_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                WpfPoint currentPosition = e.GetPosition(PreviewCanvas);
                double dx = currentPosition.X - clickPosition.X;
                double dy = currentPosition.Y - clickPosition.Y;

                // The offset is in plain pixels, as the preview and the pet place it, so it
                // changes by the drag distance itself at any scale.
                imgLeft = dragStartLeft + (int)dx;
                imgTop = dragStartTop + (int)dy;

                if (petImageInPreview != null)
                {
                    // Moves the existing image instead of calling ShowPreview, so a drag does not
                    // rebuild the canvas on each move.
                    Canvas.SetLeft(petImageInPreview, 70 + imgLeft); // offsetX = 70
                    Canvas.SetTop(petImageInPreview, 200 + imgTop);  // offsetY = 200
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reapplies every text from LocalizationHelper for the current language; each control is
        /// skipped while its field is null.
        /// </summary>
        private void UpdateLocalization()
        {
            Title = GetLocalizedString("OptionTitle");

            if (TabDisplay != null) TabDisplay.Header = GetLocalizedString("TabDisplay");
            if (TabStartup != null) TabStartup.Header = GetLocalizedString("TabStartup");

            if (CheckBoxStartup != null) CheckBoxStartup.Content = GetLocalizedString("OptStartup");
            if (TextStartupDesc != null) TextStartupDesc.Text = GetLocalizedString("OptStartupDesc");

            if (GroupImage != null) GroupImage.Header = GetLocalizedString("GroupImage");
            if (GroupMove != null) GroupMove.Header = GetLocalizedString("GroupMove");
            if (GroupPreview != null) GroupPreview.Header = GetLocalizedString("GroupPreview");

            if (RadioDefault != null) RadioDefault.Content = GetLocalizedString("DefaultImage");
            if (RadioImageFile != null) RadioImageFile.Content = GetLocalizedString("CustomImage");
            if (LabelScale != null) LabelScale.Content = GetLocalizedString("Scale");
            if (LabelLanguage != null) LabelLanguage.Content = GetLocalizedString("Language");

            if (BtnOK != null) BtnOK.Content = GetLocalizedString("OK");
            if (BtnCancel != null) BtnCancel.Content = GetLocalizedString("Cancel");
            if (BtnResetSettings != null) BtnResetSettings.Content = GetLocalizedString("ResetSettings");

            if (TextBlockScale != null && SliderScale != null)
            {
                // The ScalePercent string takes the whole-number percent as its argument,
                // truncated by the cast.
                TextBlockScale.Text = LocalizationHelper.GetString("ScalePercent", (int)SliderScale.Value);
            }
        }

        private string GetLocalizedString(string key)
        {
            return LocalizationHelper.GetString(key);
        }

        /// <summary>
        /// Registration changes as soon as the box is toggled, not on OK, so Cancel does not undo
        /// it; a failure is reported in a warning box.
        /// </summary>
        private void StartupCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (!isFormLoaded) return;
            try
            {
                if (CheckBoxStartup.IsChecked == true)
                {
                    StartupHelper.Register();
                }
                else
                {
                    StartupHelper.Unregister();
                }
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    GetLocalizedString("StartupError") + "\n" + ex.Message,
                    GetLocalizedString("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RadioDefault_Checked(object sender, RoutedEventArgs e)
        {
            if (!isFormLoaded) return;

            // Saves the custom layout before overwriting it, so RadioImageFile_Checked can bring
            // it back.
            customRestoreScale = imgScale;
            customRestoreLeft = imgLeft;
            customRestoreTop = imgTop;

            // Return to default mode
            imgScale = 1;
            // Default mode always restarts from scale 1 and the pet window's default offsets.
            imgLeft = PetWindow.imgLeftDef;
            imgTop = PetWindow.imgTopDef;

            double pct = imgScale * 100;
            if (Math.Abs(SliderScale.Value - pct) > 0.01)
            {
                SliderScale.Value = pct; // this triggers SliderScale_ValueChanged -> ShowPreview
            }
            else
            {
                // The slider already shows 100, so setting it would raise no event; the preview is
                // redrawn directly.
                ShowPreview();
            }
        }

        private void RadioImageFile_Checked(object sender, RoutedEventArgs e)
        {
            if (!isFormLoaded) return;

            // A stored layout is restored as is; otherwise the file's pixel size is read and
            // auto-fit. A missing or unreadable file only redraws the preview.
            if (customRestoreScale > 0)
            {
                imgScale = customRestoreScale;
                imgLeft = customRestoreLeft;
                imgTop = customRestoreTop;

                double pct = imgScale * 100;
                if (Math.Abs(SliderScale.Value - pct) > 0.01)
                {
                    SliderScale.Value = pct;
                }
                else
                {
                    ShowPreview();
                }
            }
            else
            {
                if (System.IO.File.Exists(TextBoxFile.Text))
                {
                    try
                    {
                        var bmp = new BitmapImage(new System.Uri(TextBoxFile.Text));
                        ApplyAutoFit(bmp.PixelWidth, bmp.PixelHeight);
                    }
                    catch { ShowPreview(); }
                }
                else
                {
                    ShowPreview();
                }
            }
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked first means RadioImageFile_Checked (if the button was not already
            // checked) acts on the old path. Setting the text then raises TextBoxFile_TextChanged,
            // which auto-fits the new file and stores it as the restore layout. ShowPreview
            // redraws once more.
            var dlg = new OpenFileDialog
            {
                Filter = "Image files|*.png;*.gif;*.ico|PNG files|*.png|GIF files|*.gif|Icon files|*.ico"
            };

            if (dlg.ShowDialog() == true)
            {
                RadioImageFile.IsChecked = true;
                TextBoxFile.Text = dlg.FileName;
                ShowPreview();
            }
        }

        /// <summary>
        /// Runs on every text change, typed or set in code; only a path to an existing file takes
        /// effect. The auto-fit result becomes the restore layout, so a later switch from default
        /// back to custom returns to this fit.
        /// </summary>
        private void TextBoxFile_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!isFormLoaded) return;

            if (System.IO.File.Exists(TextBoxFile.Text))
            {
                try
                {
                    var bmp = new BitmapImage(new System.Uri(TextBoxFile.Text));
                    ApplyAutoFit(bmp.PixelWidth, bmp.PixelHeight);

                    customRestoreScale = imgScale;
                    customRestoreLeft = imgLeft;
                    customRestoreTop = imgTop;
                }
                catch { ShowPreview(); }
            }
        }

        /// <summary>
        /// The one place where the slider writes imgScale, e.g. a value of 75 gives 0.75.
        /// </summary>
        private void SliderScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!isFormLoaded) return;

            imgScale = SliderScale.Value / 100;
            TextBlockScale.Text = LocalizationHelper.GetString("ScalePercent", (int)SliderScale.Value);
            ShowPreview();
        }

        /// <summary>
        /// The direction comes from the button's Tag; only "up", "down", "left" and "right" move
        /// the image, and any other tag just redraws on each tick.
        /// </summary>
        private void BtnMove_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is WpfButton btn)
            {
                moveDirection = btn.Tag.ToString();
                moveTimer.Start();
            }
        }

        private void BtnMove_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            moveTimer.Stop();
            moveDirection = null;
        }

        /// <summary>
        /// Each tick moves the offset by one pixel and rebuilds the whole preview.
        /// </summary>
        private void MoveTimer_Tick(object sender, EventArgs e)
        {
            switch (moveDirection)
            {
                case "up": imgTop--; break;
                case "down": imgTop++; break;
                case "left": imgLeft--; break;
                case "right": imgLeft++; break;
            }
            ShowPreview();
        }

        private void ComboLanguage_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (isLangChanging || !isFormLoaded) return;

            isLangChanging = true;

            // Index 1 selects ja-JP; anything else stores an empty string, which CultureInfo takes
            // as the invariant culture.
            if (ComboLanguage.SelectedIndex == 1)
            {
                Program.language = "ja-JP";
            }
            else
            {
                Program.language = "";
            }

            // The language changes at once, not on OK, and the redraw below fetches every text
            // again under the new UI culture.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Program.language);
            ShowPreview(); // Re-draw preview with new localized strings

            isLangChanging = false;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // An empty path stores default mode; the constructor and Window_Loaded treat any path
            // whose file does not exist as default.
            if (RadioImageFile.IsChecked == true)
            {
                petWindow.iconFilePath = TextBoxFile.Text;
            }
            else
            {
                petWindow.iconFilePath = "";
            }

            petWindow.imgLeft = imgLeft;
            petWindow.imgTop = imgTop;
            petWindow.imgScale = imgScale;
            petWindow.SaveSettings();
            // Setting DialogResult closes a window shown modally with ShowDialog.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Working values are discarded; startup and language changes already applied remain.
            DialogResult = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            previewController?.Stop();
            previewController = null;
            base.OnClosed(e);
        }

        private void BtnResetSettings_Click(object sender, RoutedEventArgs e)
        {
            // After confirmation the settings file is deleted, a new process of the same
            // executable is started and the application shuts down.
            var result = WpfMessageBox.Show(
                GetLocalizedString("ResetSettingsConfirm"),
                GetLocalizedString("ResetSettingsTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The flag is set on the pet window before the file is deleted and the
                    // application shuts down.
                    petWindow.isResettingSettings = true;
                    if (System.IO.File.Exists(Program.settingFile))
                        System.IO.File.Delete(Program.settingFile);
                    Process.Start(Process.GetCurrentProcess().MainModule.FileName);
                    WpfApplication.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    // Any failure in the steps above is reported here, and the application keeps
                    // running.
                    WpfMessageBox.Show(
                        GetLocalizedString("ResetSettingsError") + "\n" + ex.Message,
                        GetLocalizedString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
