namespace ForgeUI;

/// <summary>
/// The local player's boosters in force. Nothing reads them yet: the
/// reading is only handed out, and its patch group has no hooks.
/// </summary>
public sealed class GameBoosters
{
	internal GameBoosters() {}
}
