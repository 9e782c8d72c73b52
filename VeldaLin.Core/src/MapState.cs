/*
 * What an account's map shows besides its objects: the loaded tiles, the character's marker and
 * position text, the combat path, a placed marker and the combat zone. A renderer draws from it;
 * the session code clears it.
 */
namespace VeldaLin
{
    public class MapState
    {
        public SafeList<string> Tiles { get; } = new SafeList<string>();
        public bool IsUserMarkerVisible { get; set; }
        public string PositionText { get; set; }
        public object CombatPath { get; set; }
        public object Marker { get; set; }
        public object CombatZone { get; set; }

        public void ClearMapTiles()
        {
            Tiles.ClearSafe();
        }

        public void HideUserMarker()
        {
            IsUserMarkerVisible = false;
        }

        public void ClearPositionText()
        {
            PositionText = null;
        }

        public void RemoveCombatPath()
        {
            CombatPath = null;
        }

        public void RemoveMarker()
        {
            Marker = null;
        }

        public void RemoveCombatZone()
        {
            CombatZone = null;
        }
    }
}
