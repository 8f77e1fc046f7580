/*
 * Grabbable popcorn bucket; on button-down, only the owning client with a holder throws popcorn
 * from that player.
 */
namespace CinemaMod
{
    public class PopcornBucket : GrabbableObject
    {
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (!buttonDown || playerHeldBy == null || !IsOwner)
                return;
            CinemaPopcorn.ThrowFrom(playerHeldBy);
        }
    }
}
