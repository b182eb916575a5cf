using UnityEngine;
public partial class EnemyOnScreen { public bool GetOnScreen(PlayerAvatar _playerAvatar) => false; }
public partial class PhysGrabBeam { public Transform PhysGrabPointPuller, PhysGrabPointOrigin, PhysGrabPoint; public void DrawCurve() { } }
public partial class PhysGrabObject { public void PhysicsGrabbingManipulation() { } }
public partial class PlayerEyes { public void ClosestPhysGrabPoint() { } public void LookAtTransform(Transform _otherTransform, bool _softLookAt) { } }
public partial class PunManager { public void SetItemNameLOGIC(string _name, int photonViewID, ItemAttributes _itemAttributes) { } }
public partial class RoundDirector { public void ExtractionPointActivate(int photonViewID) { } public void RequestExtractionPointActivationRPC(int photonViewID) { } }
public partial class SlowWalkerAttack { public void SuckInListPlayerUpdate() { } }
public partial class StatsManager { public void PlayerInventoryUpdate(string _steamID, string itemName, int spot) { } public void ResetAllStats() { } public void StuffNeedingResetAtTheEndOfAScene() { } }
