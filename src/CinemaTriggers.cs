/*
 * Creates an invisible box collider under a parent that shows a hover tip and runs a callback when
 * the player interacts. The callback's failure path only logs, so callers such as CinemaPopcorn
 * must cope without a trigger.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace CinemaMod
{
    // Trigger boxes (press E) spawned on demand. The component is created with AddComponent, gets
    // non-null events and copies the hover icons from an existing trigger (the terminal's if present).
    // Returns null if anything fails.
    internal static class CinemaTriggers
    {
        public static InteractTrigger Make(Transform parent, Vector3 localPos, Vector3 size, string tip, Action action)
        {
            try
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "Trigger_" + tip;
                // Removing the renderer hides the cube but keeps its collider as the interaction
                // volume.
                UnityEngine.Object.Destroy(go.GetComponent<Renderer>());
                go.GetComponent<Collider>().isTrigger = true;
                // Passing false keeps localPos and size relative to the parent rather than the
                // world.
                go.transform.SetParent(parent, false);
                go.transform.localPosition = localPos;
                go.transform.localScale = size;
                int layer = LayerMask.NameToLayer("InteractableObject");
                // If the InteractableObject layer is missing, the box stays on the default layer.
                if (layer >= 0) go.layer = layer;
                go.tag = "InteractTrigger";

                InteractTrigger t = go.AddComponent<InteractTrigger>();
                // t is excluded because it was just added and FindObjectsOfType could return it;
                // if no other trigger exists, the icons stay unset.
                var other = UnityEngine.Object.FindObjectOfType<Terminal>()?.GetComponent<InteractTrigger>() ??
                            UnityEngine.Object.FindObjectsOfType<InteractTrigger>()
                                .FirstOrDefault(x => x != t);
                if (other != null) { t.hoverIcon = other.hoverIcon; t.disabledHoverIcon = other.disabledHoverIcon; }
                t.hoverTip = tip;
                t.interactable = true;
                t.oneHandedItemAllowed = true;
                t.twoHandedItemAllowed = true;
                t.holdInteraction = false;
                t.interactCooldown = false;
                // Every event gets a fresh instance so none is null when invoked; only onInteract
                // gets a listener, and it discards the event argument.
                t.onInteract = new InteractEvent();
                t.onInteract.AddListener(_ => action());
                t.onInteractEarly = new InteractEvent();
                t.onStopInteract = new InteractEvent();
                t.onCancelAnimation = new InteractEvent();
                t.holdingInteractEvent = new InteractEventFloat();
                return t;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Trigger '{tip}' failed (press E right next to it instead): {ex.Message}");
                // CinemaPopcorn ignores this null, and its Tick fallback still hands out buckets
                // when E is pressed near the machine.
                return null;
            }
        }
    }
}
