// Stand-in for the game's enemies, their trackers and the level's directors and extraction
// points. Plain: fields by the names the plugin reflects on; a method throws the way the game's
// does when the player it follows has left or the level is being torn down.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public partial class EnemyVision : MonoBehaviour
{
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    private void Awake() { }
    public void PlayerAdded(int photonID) => VisionTriggered[photonID] = false;
    public bool VisionCheck(PlayerAvatar player) => VisionTriggered[player.photonView.ViewID];
}

public partial class EnemyOnScreen : MonoBehaviour
{
    public Dictionary<int, bool> OnScreenPlayer = new Dictionary<int, bool>();
    private void Awake() { }
    public void PlayerAdded(int photonID) => OnScreenPlayer[photonID] = false;
    public bool GetOnScreen(PlayerAvatar _playerAvatar) => OnScreenPlayer[_playerAvatar.photonView.ViewID];
}

public partial class EnemyDirector : MonoBehaviour
{
    public string levelName;
    private void Start() => levelName = RunManager.instance.levelCurrent;
}

public partial class EnvironmentDirector : MonoBehaviour
{
    public Transform lightSource; // part of the level
    public float ambient, fog;

    private void Update()
    {
        AmbientLightLogic();
        FogLogic();
    }

    private void AmbientLightLogic() => ambient = lightSource.position.y;
    private void FogLogic() => fog = lightSource.position.z;
}

public partial class EnemyTumbler : MonoBehaviour
{
    public enum State { Spawn, Idle, Roam, Investigate, Notice, Chase, Attack, Stunned, StunThrown, Leave, Despawn, Deactivate }
    public State currentState;
    public PlayerAvatar targetPlayer;
    public Vector3 aim;

    private void UpdateState(State _state) => currentState = _state;

    private void Update()
    {
        if (currentState == State.Chase || currentState == State.Attack)
            aim = targetPlayer.PlayerVisionTarget.VisionTransform.position;
    }
}

public partial class SlowWalkerAttack : MonoBehaviour
{
    public List<PlayerAvatar> suckInList = new List<PlayerAvatar>();
    public void SuckInListPlayerUpdate()
    {
        foreach (var player in suckInList) player.transform.position = Vector3.Lerp(player.transform.position, transform.position, 0.1f);
    }
}

public partial class EnemySlowMouth : MonoBehaviour { }

public partial class EnemySlowMouthAttached : MonoBehaviour
{
    public EnemySlowMouth enemySlowMouth;
    public Transform otherTopJawTransform;
    public Transform otherBotJawTransform;
    public Transform localParentTransform;

    private void Update() => transform.position = enemySlowMouth.transform.position;
}

public partial class EnemyValuableThrower : MonoBehaviour
{
    public enum State { Spawn, Idle, Roam, Investigate, PlayerNotice, GetValuable, GoToTarget, PickUpTarget, TargetPlayer, Throw, Leave, Stun, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    public Vector3 lookAt;

    private void UpdateState(State _state) => currentState = _state;
    private void StateGetValuable() => lookAt = playerTarget.transform.position;
    private void PlayerLookAt() => lookAt = playerTarget.transform.position;
}

public partial class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Warning, Cancel, Complete, Surplus, Extracting, TextOutro }
    public State currentState = State.Idle;
    public bool isLocked;
}

public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public bool extractionPointActive;
    public ExtractionPoint extractionPointCurrent;
    private void Awake() => instance = this;

    // A player's press reaches the host, which starts the point.
    public void RequestExtractionPointActivationRPC(int photonViewID) => ExtractionPointActivate(photonViewID);

    // Starting a point locks every other one until it is done.
    public void ExtractionPointActivate(int photonViewID)
    {
        var point = PhotonView.Find(photonViewID).GetComponent<ExtractionPoint>();
        extractionPointCurrent = point;
        extractionPointActive = true;
        point.currentState = ExtractionPoint.State.Active;
        foreach (var other in FindObjectsOfType<ExtractionPoint>().Where(p => p != point)) other.isLocked = true;
    }
}
