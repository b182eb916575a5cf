// Stand-in for the game's spawn points, for the NoItemSpawnLimit fix (that mod puts overflow items there).
using UnityEngine;

public partial class SpawnPoint : MonoBehaviour { }
