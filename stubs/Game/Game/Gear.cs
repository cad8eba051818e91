// Stand-in for the game's gear: items whose button does something while carried.
public class FlashlightItem : GrabbableObject { public override void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used; }
public class WalkieTalkie : GrabbableObject { public override void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used; }
/// <summary>
/// ItemActivate is empty here, so using the shovel does nothing, whereas in the game it swings and
/// hits.
/// </summary>
public class Shovel : GrabbableObject { public override void ItemActivate(bool used, bool buttonDown = true) { } }
public class KnifeItem : GrabbableObject { public override void ItemActivate(bool used, bool buttonDown = true) { } }
public class ShotgunItem : GrabbableObject { public int shellsLoaded = 2; public override void ItemActivate(bool used, bool buttonDown = true) { if (shellsLoaded > 0) shellsLoaded--; } }
public class GunAmmo : GrabbableObject { }
public class PatcherTool : GrabbableObject { public override void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used; }
public class JetpackItem : GrabbableObject { public override void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used; }
public class BoomboxItem : GrabbableObject { public override void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used; }
public class LockPicker : GrabbableObject { public override void ItemActivate(bool used, bool buttonDown = true) { } }
public class SprayPaintItem : GrabbableObject { public override void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used; }
