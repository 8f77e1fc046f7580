// Stand-in for the host game's player: the fields the plugin reads and writes, teleporting, the
// quick menu flag, and the interact triggers with their events.
using UnityEngine;
using UnityEngine.Events;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled, isPlayerDead, inTerminalMenu;
        public bool isInElevator = true, isInHangarShipRoom = true, isInsideFactory;
        public QuickMenuManager quickMenuManager;
        public Transform headCostumeContainer, playerGlobalHead;
        public SkinnedMeshRenderer thisPlayerModel;
        public Camera gameplayCamera;
        public InteractTrigger hoveringOverTrigger;

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class InteractEvent : UnityEvent<GameNetcodeStuff.PlayerControllerB> { }
public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : MonoBehaviour
{
    public Sprite hoverIcon, disabledHoverIcon;
    public string hoverTip = "";
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, holdInteraction, interactCooldown = true;
    public InteractEvent onInteract, onInteractEarly, onStopInteract, onCancelAnimation;
    public InteractEventFloat holdingInteractEvent;

    /// <summary>What the game does when the player aims at the trigger and presses E.</summary>
    public void Interact(GameNetcodeStuff.PlayerControllerB player)
    {
        if (!interactable) return;
        onInteractEarly?.Invoke(player);
        onInteract?.Invoke(player);
    }
}
