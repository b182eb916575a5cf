// Stand-in for the game's player classes (avatar, health, death head, eyes, voice chat, name
// tag, spectator camera). Plain: fields by the names the plugin reflects on; a method throws the
// way the game's does when what it reads is gone or not set up yet.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public bool isLocal;
    public string steamID;
    public string playerName;
    public bool deadSet;
    public float overridePupilNetworkTime;
    public PlayerVoiceChat voiceChat;
    public bool voiceChatFetched;
    public PlayerDeathHead playerDeathHead;
    public PlayerVisionTarget PlayerVisionTarget;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>();
        if (!SemiFunc.IsMultiplayer() || (photonView != null && photonView.IsMine))
        {
            isLocal = true;
            instance = this;
        }
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Add(this);
    }

    // The voice object follows its player every frame once fetched.
    private void Update()
    {
        if (voiceChatFetched) voiceChat.transform.position = transform.position;
    }

    // The voice object's owner tells everyone which object is theirs.
    public void UpdateMyPlayerVoiceChat(int photonViewID)
    {
        voiceChat = PhotonView.Find(photonViewID).GetComponent<PlayerVoiceChat>();
        voiceChat.playerAvatar = this;
        voiceChatFetched = true;
    }

    // Our pupil size goes to everyone else each time an eye effect sets it.
    public void OverridePupilSizeActivate(float _multiplier, int _prio, float _time)
    {
        if (isLocal && SemiFunc.IsMultiplayer()) photonView.RPC("OverridePupilSizeRPC", RpcTarget.Others, _multiplier, _prio, _time);
    }
}

public partial class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
    private void Awake() => VisionTransform = transform;
}

public partial class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isMenuAvatar;
    public int health = 100;
    public int maxHealth = 100;
    public int hurtColorShown;

    private void Update()
    {
        if (playerAvatar.isLocal && health < maxHealth) hurtColorShown = maxHealth - health;
    }

    public void Heal(int healAmount, bool effect = true) => health = Math.Min(maxHealth, health + healAmount);
    public void Hurt(int damage) => health = Math.Max(0, health - damage);
}

public partial class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    public bool triggered;
    public Vector3 triggeredPosition;
}

public partial class PlayerDeathEffects : MonoBehaviour
{
    public Color[] playerColors; // arrives from the player's cosmetics

    private GradientColorKey[] GetColors() =>
        new[] { new GradientColorKey(playerColors[0], 0f), new GradientColorKey(playerColors[1], 1f) };

    public GradientColorKey[] deathColors;
    public void DeathEffect() => deathColors = GetColors();
}

public partial class PlayerEyes : MonoBehaviour
{
    public Vector3 lookAt;
    public PhysGrabObject lookAtObject;

    public void LookAtTransform(Transform _otherTransform, bool _softLookAt) => lookAt = _otherTransform.position;
    public Vector3 ClosestPhysGrabPoint() => lookAt = lookAtObject.transform.position;
}

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    private void Awake() => instance = this;
}

public partial class PlayerNameChecker : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public string shownName;
    // The name tag is hidden while the map is open.
    private void Update() => shownName = Map.Instance && Map.Instance.Active ? null : playerAvatar.playerName;
}

public partial class SpectateCamera : MonoBehaviour
{
    public Transform normalTransform;

    public void StopSpectate()
    {
        normalTransform.gameObject.SetActive(true);
        Destroy(gameObject);
    }
}

public partial class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
    public bool inExtractionPoint;
}

public partial class TTSVoice : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public partial class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public bool isTalking;
    public bool toggleMute;
    public bool TTSinstantiated;
    public TTSVoice ttsVoice;
    public bool mixerLobby;

    // A second object with a voice's view id: the game throws both copies away.
    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        var chats = RunManager.instance.voiceChats;
        var twin = chats.FirstOrDefault(c => c != null && c.photonView != null && c.photonView.ViewID == photonView.ViewID);
        if (twin != null)
        {
            chats.Remove(twin);
            Destroy(twin.gameObject);
            Destroy(gameObject);
            return;
        }
        chats.Add(this);
    }

    // Our own voice object takes the microphone only when none is loaded yet.
    private void Start()
    {
        if (photonView.IsMine && !instance) instance = this;
    }

    private void Update() { }

    public void ToggleMixer(bool _lobby, bool _force) => mixerLobby = _lobby;
}
