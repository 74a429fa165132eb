/*
 * The placement part the Driver runs each frame, between the decks and the keys. Placing happens
 * where the game reports the use key: Patches.Place acts on a press under its own 0.6 s cooldown
 * and hands releases, and any press it does not handle, to the game, while the aim it reads is
 * rebuilt every frame by Decks.Update just before this part. A release therefore leaves the mod
 * nothing to do, and Tick does nothing.
 */
namespace MobileWorkstations
{
    public static class PlaceRelease
    {
        public static void Tick()
        {
        }
    }
}
