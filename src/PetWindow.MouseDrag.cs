/*
 * Lets the user drag the pet with the left mouse button and stores the result as a new offset from
 * the corner of the followed window. Pressing the button sets isDragging and captures the mouse,
 * so move and release events reach the image even outside it. Each move shifts the window and
 * recomputes imgLeft and imgTop. Releasing the button ends the drag and saves the settings.
 * Timer_Tick skips its update while isDragging is set.
 */
using System.Windows;
using System.Windows.Input;

namespace DeskPet
{
    public partial class PetWindow
    {
        // マウス左クリック（押下）
        private void PetImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (PetImage != null)
            {
                isDragging = true;
                // The grab point is taken in window coordinates. Each move shifts the window by
                // the cursor's delta, so the grab point returns under the cursor and does not need
                // updating; grabbing at (30, 40) and moving to (35, 38) shifts the window by (+5,
                // -2).
                clickPosition = e.GetPosition(this);
                dragStartLeft = imgLeft;
                dragStartTop = imgTop;

                RECT rect;
                GetWindowRect(currentActiveWindow, out rect);

                // Capture keeps the move and release events coming even when the cursor leaves the
                // image.
                PetImage.CaptureMouse();

                e.Handled = true;
            }
        }

        // マウス左クリック（解放）
        private void PetImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                isDragging = false;
                PetImage.ReleaseMouseCapture();

                // Saving on release writes the new offset to the settings file.
                SaveSettings();

                e.Handled = true;
            }
        }

        // マウス移動
        private void PetImage_MouseMove(object sender, MouseEventArgs e)
        {
            // Checking LeftButton stops the window from moving if the button is no longer down.
            if (isDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                // 現在の位置 (ウィンドウ基準)
                Point currentPoint = e.GetPosition(this);

                // キャラクター画像の移動量を計算
                double deltaX = currentPoint.X - clickPosition.X;
                double deltaY = currentPoint.Y - clickPosition.Y;

                // ウィンドウ位置を取得
                RECT rect;
                // The offset is measured from the followed window's current corner. A pet moved to
                // left 300 over a window at left 120 gives an imgLeft of 180; the cast drops
                // fractional pixels.
                GetWindowRect(currentActiveWindow, out rect);

                // キャラクター画像の移動量をウィンドウの移動量に反映
                double left = this.Left + deltaX;
                double top = this.Top + deltaY;

                this.Left = left;
                this.Top = top;

                // 相対座標を更新
                imgLeft = (int)(left - rect.left);
                imgTop = (int)(top - rect.top);

                e.Handled = true;
            }
        }
    }
}
