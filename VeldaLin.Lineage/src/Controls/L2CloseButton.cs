/*
 * Draws a 16 by 16 close button that swaps to its hover texture while the mouse is over it and
 * raises Click on left button release. If loading a texture throws, the image is cleared instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VeldaLin.Lineage.Controls
{
    /// <summary>Image close button with a hover texture for window headers.</summary>
    public class L2CloseButton : Image
    {
        public event EventHandler Click;

        public L2CloseButton()
        {
            Width = 16;
            Height = 16;
            Stretch = Stretch.None;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Top;
            UpdateImage(false);

            MouseEnter += (_, __) => UpdateImage(true);
            MouseLeave += (_, __) => UpdateImage(false);
            MouseLeftButtonUp += (_, e) =>
            {
                Click?.Invoke(this, EventArgs.Empty);
                // Marking the event handled stops the release from bubbling to the window header
                // that hosts the button.
                e.Handled = true;
            };
        }

        private void UpdateImage(bool isOver)
        {
            try
            {
                Source = Textures.L2TextureResources.Provider.Load(isOver ? "L2UI_CT1.frames_df_btn_close_over" : "L2UI_CT1.frames_df_btn_close");
            }
            catch
            {
                Source = null;
            }
        }
    }
}
