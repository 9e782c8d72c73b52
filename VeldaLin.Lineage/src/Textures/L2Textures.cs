/*
 * Names the nine textures that L2WindowFrame loads by string: the body background, the header's
 * left, tile, centre and right pieces, the left and right ornaments, and the close image in its
 * normal and hover states.
 */
namespace VeldaLin.Lineage.Textures
{
    public static class L2Textures
    {
        public const string LARGE_BG = "L2UI_CT1.Windows_DF_Large_Bg";
        public const string LARGE_CENTER = "L2UI_CT1.Frame_DF_Hor_Large_Center";
        public const string LARGE_LEFT = "L2UI_CT1.Frame_DF_Hor_Large_Left";
        public const string LARGE_RIGHT = "L2UI_CT1.Frame_DF_Hor_Large_Right";
        public const string LARGE_TILE = "L2UI_CT1.Frame_DF_Hor_Large_Tile";
        public const string LARGE_ORNAMENT_LEFT = "L2UI_CT1.Frame_DF_silhouette_left";
        public const string LARGE_ORNAMENT_RIGHT = "L2UI_CT1.Frame_DF_silhouette_right";
        public const string LARGE_CLOSE = "L2UI_CT1.frames_df_btn_close";
        public const string LARGE_CLOSE_OVER = "L2UI_CT1.frames_df_btn_close_over";
    }
}
