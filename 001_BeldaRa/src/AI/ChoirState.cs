namespace BeldaRa.AI;

// A capture is either a joined player, named by his lobby slot because a PlayerControllerB reference
// does not cross clients, or a hunter's soldier, named by its NetworkObjectId.
internal enum ChoirVictimKind : byte { None, Player, Soldier }

/// <summary>
/// None means the strike landed. When several causes apply, StrikeMiss reports only the first in
/// its own order.
/// </summary>
internal enum ChoirMissReason : byte { None, Invalid, Linecast, OutsideBox, Lateral, Stunned, Lost }
