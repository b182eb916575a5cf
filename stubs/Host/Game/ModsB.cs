// Stand-in for the game's members that the GameTools and BetterMap Fixer stand-ins call: a
// player's death and revive, and a map marker making its icon on the map.
using UnityEngine;

public partial class PlayerAvatar
{
    public void PlayerDeath(int enemyIndex) => deadSet = true;
    public void Revive(bool _revivedByTruck) => deadSet = false;
}

public partial class MapCustom
{
    private void Start() => mapCustomEntity = new GameObject("MapCustomEntity").AddComponent<MapCustomEntity>();
}
