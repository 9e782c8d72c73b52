/*
 * Maps a territory id to a 16 by 16 emblem texture and a display name. The name is used both as
 * the tooltip and as the automation name.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace VeldaLin.Lineage.Controls
{
    /// <summary>Shows the emblem and name of territories 81..89.</summary>
    public sealed class L2TerritoryEmblem : Grid
    {
        private static readonly string[] TextureNames = { "Gludio", "Dion", "Giran", "Oren", "Aden", "Innadril", "Godard", "Rune", "Schuttgart" };
        public static readonly DependencyProperty TerritoryIdProperty = DependencyProperty.Register(
            nameof(TerritoryId), typeof(int), typeof(L2TerritoryEmblem), new PropertyMetadata(0, TerritoryIdChanged));

        private readonly L2Texture skin = new L2Texture();

        public int TerritoryId { get { return (int)GetValue(TerritoryIdProperty); } set { SetValue(TerritoryIdProperty, value); } }

        public L2TerritoryEmblem()
        {
            // The transparent background makes the whole square hit-testable for the tooltip even
            // where the texture is transparent.
            Width = Height = 16;
            Background = Brushes.Transparent;
            Children.Add(skin);
        }

        private static void TerritoryIdChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var emblem = (L2TerritoryEmblem)sender;
            // Ids 81 to 89 map to indexes 0 to 8. For example, 83 gives index 2, the Giran texture
            // and "Giran Territory". Any other id clears the texture and uses the unknown name.
            // The callback runs only on a change, so the default 0 sets no tooltip.
            int index = (int)args.NewValue - 81;
            emblem.skin.Texture = index >= 0 && index < TextureNames.Length
                ? "L2UI_CT1.GuideWnd_DF_TerritoryWarIcon_" + TextureNames[index]
                : null;
            var name = index >= 0 && index < TextureNames.Length
                ? (index == 6 ? "Goddard" : TextureNames[index]) + " Territory"
                : "Unknown territory emblem";
            emblem.ToolTip = name;
            AutomationProperties.SetName(emblem, name);
        }
    }
}
