// Stand-in members of the game's classes that the guarded mods of group A read or write
// (CrouchAndCrawlSprint).
public partial class PlayerController { public float CrouchSpeed = 1f, SprintSpeed = 5f; }
public partial class PlayerCollisionStand { public bool Blocked; }
public partial class CameraCrouchPosition { public bool Active; }
