using UnityEngine;

namespace WelraTo
{
    /// <summary>The site grid: 64 cells of 2 m covering a 128 m square centred on the site.</summary>
    public static class Grid
    {
        public const float Cell = 2f;
        public const int N = 64;
        // Build limit radius.
        public const float BuildRadius = 58f;
        /// <summary>
        /// Floor keeps negative coordinates right: x = −0.5 m lands in cell 31, and x = 0 in cell
        /// 32.
        /// </summary>
        public static Vector2Int ToCell(Vector3 local) =>
            new Vector2Int(Mathf.FloorToInt(local.x / Cell) + N / 2, Mathf.FloorToInt(local.z / Cell) + N / 2);
        public static Vector3 CellCentre(int x, int y) =>
            new Vector3((x - N / 2 + .5f) * Cell, 0, (y - N / 2 + .5f) * Cell);
        public static bool InGrid(int x, int y) => x >= 0 && y >= 0 && x < N && y < N;
    }
}
