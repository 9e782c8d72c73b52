/*
 * Defines a mini-game tile button carrying texture names plus selection and match flags. The flags
 * and the effect texture are plain properties for its style to read. Changing Texture also derives
 * HoverTexture by appending "_Over", so a tile normally sets only Texture.
 */
using System.Windows;
using System.Windows.Controls;

namespace VeldaLin.Lineage.Controls
{
    public sealed class L2MiniGameTile : Button
    {
        public static readonly DependencyProperty TextureProperty = DependencyProperty.Register(
            nameof(Texture), typeof(string), typeof(L2MiniGameTile),
            new PropertyMetadata(null, TextureChanged));
        public static readonly DependencyProperty HoverTextureProperty =
            DependencyProperty.Register(nameof(HoverTexture), typeof(string), typeof(L2MiniGameTile));
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(L2MiniGameTile));
        public static readonly DependencyProperty IsMatchedProperty =
            DependencyProperty.Register(nameof(IsMatched), typeof(bool), typeof(L2MiniGameTile));
        public static readonly DependencyProperty EffectTextureProperty =
            DependencyProperty.Register(nameof(EffectTexture), typeof(string), typeof(L2MiniGameTile));

        public string Texture { get { return (string)GetValue(TextureProperty); } set { SetValue(TextureProperty, value); } }
        public string HoverTexture { get { return (string)GetValue(HoverTextureProperty); } set { SetValue(HoverTextureProperty, value); } }
        public bool IsSelected { get { return (bool)GetValue(IsSelectedProperty); } set { SetValue(IsSelectedProperty, value); } }
        public bool IsMatched { get { return (bool)GetValue(IsMatchedProperty); } set { SetValue(IsMatchedProperty, value); } }
        public string EffectTexture { get { return (string)GetValue(EffectTextureProperty); } set { SetValue(EffectTextureProperty, value); } }

        public L2MiniGameTile()
        {
            // The style is looked up by key at runtime, so it applies once the tile is placed
            // where a dictionary defines L2FrameMiniGameTileStyle.
            SetResourceReference(StyleProperty, "L2FrameMiniGameTileStyle");
        }

        /// <summary>
        /// For example, "Tile_A" yields "Tile_A_Over", and null clears the hover name. An empty
        /// string still yields "_Over", and a HoverTexture set by hand is overwritten on the next
        /// Texture change.
        /// </summary>
        private static void TextureChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((L2MiniGameTile)sender).HoverTexture = e.NewValue == null ? null : (string)e.NewValue + "_Over";
        }
    }
}
