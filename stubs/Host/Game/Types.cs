// Stand-in for the game's own classes (global namespace, as the plugin uses them): declarations.
// The members each fix touches are in the other files of this folder.
using UnityEngine;

public partial class CosmeticShopMachine : MonoBehaviour { public enum State { Idle, Token, Dispensing, Done } }
public partial class CosmeticShopMachineAnimator : MonoBehaviour { }
public partial class DataDirector : MonoBehaviour { }
public partial class EnemyDirector : MonoBehaviour { }
public partial class EnemyOnScreen : MonoBehaviour { }
public partial class EnemySlowMouth : MonoBehaviour { }
public partial class EnemySlowMouthAttached : MonoBehaviour { }
public partial class EnemyTumbler : MonoBehaviour { public enum State { Spawn, Idle, Roam, Investigate, Notice, Chase, Attack, Stunned, StunThrown, Leave, Despawn, Deactivate } }
public partial class EnemyValuableThrower : MonoBehaviour { }
public partial class EnemyVision : MonoBehaviour { }
public partial class EnvironmentDirector : MonoBehaviour { }
public partial class ExtractionPoint : MonoBehaviour { public enum State { Idle, Active, Success, Warning, Cancel, Complete, Surplus, Extracting, TextOutro } }
public partial class GameDirector : MonoBehaviour { }
public partial class InventorySpot : MonoBehaviour { }
public partial class InventoryUI : MonoBehaviour { }
public partial class ItemAttributes : MonoBehaviour { }
public partial class ItemEquippable : MonoBehaviour { }
public partial class ItemGun : MonoBehaviour { }
public partial class ItemGunTranq : MonoBehaviour { }
public partial class ItemReviveItem : MonoBehaviour { }
public partial class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour { }
public partial class ItemValuableBox : MonoBehaviour { }
public partial class ItemVolume : MonoBehaviour { }
public partial class MapCustom : MonoBehaviour { }
public partial class MapCustomEntity : MonoBehaviour { }
public partial class MapToolController : MonoBehaviour { }
public partial class MenuSlider : MonoBehaviour { }
public partial class NetworkConnect : MonoBehaviour { }
public partial class NetworkManager : MonoBehaviour { }
public partial class PhysGrabBeam : MonoBehaviour { }
public partial class PhysGrabCart : MonoBehaviour { }
public partial class PhysGrabHinge : MonoBehaviour { }
public partial class PhysGrabObject : MonoBehaviour { }
public partial class PhysGrabber : MonoBehaviour { }
public partial class PlayerAvatar : MonoBehaviour { }
public partial class PlayerController : MonoBehaviour { }
public partial class PlayerDeathEffects : MonoBehaviour { }
public partial class PlayerDeathHead : MonoBehaviour { }
public partial class PlayerEyes : MonoBehaviour { }
public partial class PlayerHealth : MonoBehaviour { }
public partial class PlayerNameChecker : MonoBehaviour { }
public partial class PlayerVoiceChat : MonoBehaviour { }
public partial class PunManager : MonoBehaviour { }
public partial class RoomVolumeCheck : MonoBehaviour { }
public partial class RoundDirector : MonoBehaviour { }
public partial class RunManager : MonoBehaviour { }
public partial class SlowWalkerAttack : MonoBehaviour { }
public partial class SpectateCamera : MonoBehaviour { }
public partial class StaticGrabObject : MonoBehaviour { }
public partial class StatsManager : MonoBehaviour { }
public partial class MenuElementHover : MonoBehaviour { }
public partial class MenuElementSliderPlayerMicGainSteam : MonoBehaviour { }
public partial class MenuPlayerListed : MonoBehaviour { }
public partial class MenuPlayerListedSteam : MonoBehaviour { }
public partial class MenuSliderPlayerMicGain : MonoBehaviour { }
public partial class GameManager : MonoBehaviour { }
public partial class EnergyUI : MonoBehaviour { }
public partial class Map : MonoBehaviour { }
public partial class ItemManager : MonoBehaviour { }
public partial class ValuableObject : MonoBehaviour { }
public partial class Enemy : MonoBehaviour { }
public partial class PhysGrabObjectImpactDetector : MonoBehaviour { }
public partial class Item : ScriptableObject { }
public static partial class SemiFunc { public enum itemVolume { small, medium, large, large_wide, large_high, upgrade, healthPack, power_crystal, large_plus } }
