// Stand-in for the host game's items: the item definition, the items list and the grabbable
// object that a player picks up and uses.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap, canBeGrabbedBeforeGameStart, twoHanded, twoHandedAnimation, holdButtonUse, requiresBattery,
        isConductiveMetal, itemSpawnsOnGround, syncUseFunction, syncDiscardFunction;
    public int creditsWorth;
    public float weight = 1f, verticalOffset;
    public string grabAnim;
    public string[] toolTips;
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
    public AudioClip grabSFX, dropSFX, pocketSFX;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isHeld, isInShipRoom;
    public MeshRenderer mainObjectRenderer;
    public PlayerControllerB playerHeldBy;
    public float fallTime;
    public Vector3 startFallingPosition, targetFloorPosition;

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}
