using UnityEngine;

/// <summary>
/// One corridor floor tile. AutoTile shapes it from its eight neighbours: a wall on each side
/// where the corridor does not go on, a threshold on each side where a room's door opens onto
/// it, and an inner corner on each diagonal where both sides go on but the diagonal does not.
/// </summary>
public class Corridor : MonoBehaviour
{
    public GameObject wallS, wallW, wallN, wallE;
    public GameObject doorS, doorW, doorN, doorE;
    public GameObject cornerSW, cornerNW, cornerNE, cornerSE;

    public void AutoTile(TileType sColor, TileType swColor, TileType wColor, TileType nwColor, TileType nColor, TileType neColor, TileType eColor, TileType seColor, bool dS, bool dW, bool dN, bool dE)
    {
        bool s = sColor == TileType.CORRIDOR;
        bool w = wColor == TileType.CORRIDOR;
        bool n = nColor == TileType.CORRIDOR;
        bool e = eColor == TileType.CORRIDOR;

        wallS.SetActive(!s && !dS);
        wallW.SetActive(!w && !dW);
        wallN.SetActive(!n && !dN);
        wallE.SetActive(!e && !dE);

        doorS.SetActive(dS);
        doorW.SetActive(dW);
        doorN.SetActive(dN);
        doorE.SetActive(dE);

        cornerSW.SetActive(s && w && swColor != TileType.CORRIDOR);
        cornerNW.SetActive(n && w && nwColor != TileType.CORRIDOR);
        cornerNE.SetActive(n && e && neColor != TileType.CORRIDOR);
        cornerSE.SetActive(s && e && seColor != TileType.CORRIDOR);
    }
}
