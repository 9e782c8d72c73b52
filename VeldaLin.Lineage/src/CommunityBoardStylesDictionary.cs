/*
 * Builds the community board resource dictionary. The XAML part loads first, then eleven bitmaps
 * for tabs, bookmark buttons and scroll bar pieces are fetched from the shared texture provider
 * and stored under fixed keys. Lookups happen only here, so a host must set the provider before
 * this dictionary is constructed.
 */
using System.Windows;
using VeldaLin.Lineage.Textures;

namespace VeldaLin.Lineage
{
    /// <summary>
    /// Interaction logic for CommunityBoardStyles.xaml
    /// </summary>
    public partial class CommunityBoardStylesDictionary : ResourceDictionary
    {
        public CommunityBoardStylesDictionary()
        {
            InitializeComponent();

            // Indexer assignment replaces any entry with the same key from the XAML, and an entry
            // holds null when the provider returns no bitmap.
            this["BoardTabNormal"] = L2TextureResources.Provider.Load("L2UI_CT1.Tab_DF_Tab_Unselected");
            this["BoardTabOver"] = L2TextureResources.Provider.Load("L2UI_CT1.Tab_DF_Tab_Unselected_Over");
            this["BoardTabSelected"] = L2TextureResources.Provider.Load("L2UI_CT1.Tab_DF_Tab_Selected");
            this["BoardBookmarkNormal"] = L2TextureResources.Provider.Load("L2UI_CT1.Button_DF_Small");
            this["BoardBookmarkDown"] = L2TextureResources.Provider.Load("L2UI_CT1.Button_DF_Small_Down");
            this["BoardScrollBack"] = L2TextureResources.Provider.Load("L2UI_CH3.ScrollBarBack");
            this["BoardScrollUp"] = L2TextureResources.Provider.Load("L2UI_CH3.ScrollBarUpBtn");
            this["BoardScrollDown"] = L2TextureResources.Provider.Load("L2UI_CH3.ScrollBarDownBtn");
            this["BoardScrollThumbTop"] = L2TextureResources.Provider.Load("L2UI_CH3.SliderBarTop");
            this["BoardScrollThumbCenter"] = L2TextureResources.Provider.Load("L2UI_CH3.SliderBarCenter");
            this["BoardScrollThumbBottom"] = L2TextureResources.Provider.Load("L2UI_CH3.SliderBarBottom");
        }
    }
}
