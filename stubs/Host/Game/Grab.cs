// Stand-in for the game's grabbing classes (grabber, beam, grabbed and static objects, hinges,
// carts) and a few items and machines. Plain: fields by the names the plugin reflects on; a
// method throws the way the game's does when the player or object it reads is gone.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabber : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public bool physGrabBeamActive;
    public Transform physGrabPoint;
    public Transform physGrabPointPuller;
    public PhysGrabObject grabbedPhysGrabObject;
    public float overrideDisableLookAt;
    public string lateStartSteamID;
    public bool lateStartDone;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    private void Start() => StartCoroutine(LateStart());

    // Sets the grabber up for its player's Steam id once the level has settled.
    private IEnumerator LateStart()
    {
        yield return new WaitForSeconds(0.5f);
        lateStartSteamID = SemiFunc.PlayerGetSteamID(playerAvatar);
        lateStartDone = true;
    }

    public void PhysGrabBeamActivate()
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("PhysGrabBeamActivateRPC", RpcTarget.All);
        else PhysGrabBeamActivateRPC(default);
    }

    public void PhysGrabBeamDeactivate()
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("PhysGrabBeamDeactivateRPC", RpcTarget.All);
        else PhysGrabBeamDeactivateRPC(default);
    }

    private void PhysGrabBeamActivateRPC(PhotonMessageInfo _info = default) => physGrabBeamActive = true;

    private void PhysGrabBeamDeactivateRPC(PhotonMessageInfo _info = default)
    {
        physGrabBeamActive = false;
        physGrabPoint.position = playerAvatar.transform.position;
    }

    public void OverrideDisableGrabLookAt(float _time)
    {
        overrideDisableLookAt = _time;
        grabbedPhysGrabObject.transform.position = grabbedPhysGrabObject.transform.position;
    }

    private void ObjectTurning()
    {
        var rb = grabbedPhysGrabObject.rb;
        rb.angularVelocity = grabbedPhysGrabObject.transform.forward;
    }
}

public partial class PhysGrabBeam : MonoBehaviour
{
    public Transform PhysGrabPointPuller;
    public Transform PhysGrabPointOrigin;
    public Transform PhysGrabPoint;
    public Vector3[] curve;

    public void DrawCurve()
    {
        curve = new[] { PhysGrabPointOrigin.position, PhysGrabPointPuller.position, PhysGrabPoint.position };
    }
}

public partial class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool heavyBreakImpulse;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 centerPoint => transform.position;

    private void Awake() => rb = GetComponent<Rigidbody>();

    public void PhysicsGrabbingManipulation()
    {
        foreach (var grabber in playerGrabbing) rb.velocity += grabber.physGrabPoint.position - transform.position;
    }

    private void GrabLinkRPC(int playerPhotonID, Vector3 point, PhotonMessageInfo _info = default)
    {
        var grabber = PhotonView.Find(playerPhotonID).GetComponent<PhysGrabber>();
        grabber.physGrabPoint.position = point;
        grabber.physGrabPointPuller.position = point;
        playerGrabbing.Add(grabber);
    }

    public void Teleport(Vector3 position, Quaternion rotation) => transform.position = position;
}

public partial class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 pull;

    private void Update()
    {
        foreach (var grabber in playerGrabbing) pull = grabber.physGrabPoint.position - transform.position;
    }

    private void GrabLinkRPC(int playerPhotonID, PhotonMessageInfo _info = default)
    {
        var grabber = PhotonView.Find(playerPhotonID).GetComponent<PhysGrabber>();
        playerGrabbing.Add(grabber);
    }
}

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    private bool isHinge = true;
    private bool isBrokenHinge;
    public bool particleDisable = true;
    public bool IsBrokenHinge => isBrokenHinge && !isHinge;
}

public partial class PhysGrabHinge : MonoBehaviour
{
    private PhysGrabObject physGrabObject;
    private PhysGrabObjectImpactDetector impactDetector;
    private bool broken;
    public AudioSource breakSound; // not there yet on a client that is still joining
    public bool wallTagged = true;
    public bool Broken => broken;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }

    private void HingeBreakRPC(PhotonMessageInfo _info = default)
    {
        breakSound.Play();
        physGrabObject.heavyBreakImpulse = true;
        broken = true;
        WallTagSet();
    }

    private void WallTagSet() => wallTagged = false;
}

public partial class PhysGrabCart : MonoBehaviour
{
    public Rigidbody rb;
    private void Awake() => rb = GetComponent<Rigidbody>();
}

public partial class ItemGun : MonoBehaviour
{
    public Transform gunMuzzle; // set up once the gun has spawned for everyone
    public int misfires;

    public void Misfire()
    {
        gunMuzzle.position = transform.position;
        misfires++;
    }
}

public partial class ItemGunTranq : MonoBehaviour
{
    public void SlowDownVoiceRPC(int _playerID)
    {
        var avatar = PhotonView.Find(_playerID).GetComponent<PlayerAvatar>();
        avatar.voiceChat.ToggleMixer(false, true);
    }
}

public partial class CosmeticShopMachine : MonoBehaviour
{
    public enum State { Idle, TokenLoad, SelectStart, SelectPick, SelectKeep, Dispense }
    public State stateCurrent;
    public PlayerAvatar interactingPlayer;
}

public partial class CosmeticShopMachineAnimator : MonoBehaviour
{
    public CosmeticShopMachine controller;
    public Vector3 facing;

    private void TokenLogic() => facing = controller.interactingPlayer.transform.position;
}

public partial class ItemReviveItem : MonoBehaviour
{
    public PhotonView photonView;
    public bool hasTarget;
    public PlayerAvatar playerTarget;
    public Vector3 targetPosition;

    private void Awake() => photonView = GetComponent<PhotonView>();

    private void Update() { if (hasTarget) targetPosition = playerTarget.playerDeathHead.physGrabObject.rb.position; }
    private void FixedUpdate() { if (hasTarget) targetPosition = playerTarget.playerDeathHead.physGrabObject.rb.position; }

    private void UpdatePlayerTargetRPC(int _photonViewID)
    {
        var view = _photonViewID == -1 ? null : PhotonView.Find(_photonViewID);
        playerTarget = view != null ? view.GetComponent<PlayerAvatar>() : null;
        hasTarget = playerTarget != null;
    }
}

public partial class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    private void FixedUpdate() => playerAvatar.transform.position = playerAvatar.transform.position;
}
