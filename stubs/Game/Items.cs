// Stand-in for R.E.P.O.'s item and physics-object classes: item assets, toggling, health packs, grabbable objects, valuables and door hinges.
using UnityEngine;

public class Item : ScriptableObject
{
    public enum Status { Spawnable = 1 }

    public string itemName;
    public LocalizedAsset itemNameLocalized;
    public string description;
    public bool disabled;
    public Status status;
    public SemiFunc.itemType itemType;
    public int maxAmountInShop = 1;
    public bool maxPurchase;
    public int minPlayerCount = 1;
    public Value value;
    public PrefabRef prefab;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

/// <summary>A prefab named by its Resources path.</summary>
public class PrefabRef
{
    public string ResourcePath { get; set; }
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);

    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

public class ItemAttributes : MonoBehaviour
{
    private static int placed;

    public Item item;
    public Sprite icon;
    /// <summary>The name the run's save keeps this item under.</summary>
    public string instanceName;

    private void Start()
    {
        if (string.IsNullOrEmpty(instanceName) && item && StatsManager.instance)
        {
            instanceName = item.name + "/" + ++placed;
            StatsManager.instance.item[instanceName] = item.name;
        }
    }
}

/// <summary>The use key's on/off state of an item, and who last switched it.</summary>
public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID = -1;
    public bool disabled;

    public void ToggleItem(bool toggle, int player = -1)
    {
        if (!disabled)
        {
            toggleState = toggle;
            playerTogglePhotonID = player;
        }
    }

    public void ToggleDisable(bool _disable) => disabled = _disable;
}

/// <summary>Used (toggled) by a hurt player, it heals them and is consumed; a player at full health switches it back off.</summary>
public class ItemHealthPack : MonoBehaviour
{
    public int healAmount = 25;
    private bool used;

    private void Update()
    {
        var toggle = GetComponent<ItemToggle>();
        if (used || !toggle || !toggle.toggleState || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
        if (!player || !player.playerHealth)
        {
            return;
        }
        if (player.playerHealth.health >= player.playerHealth.maxHealth)
        {
            toggle.ToggleItem(false);
            return;
        }
        used = true;
        player.playerHealth.Heal(healAmount);
        var attributes = GetComponent<ItemAttributes>();
        if (attributes && StatsManager.instance)
        {
            StatsManager.instance.ItemRemove(attributes.instanceName);
        }
        GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
    }
}

public class ItemEquippable : MonoBehaviour
{
}

/// <summary>The camera rig that renders an item's icon.</summary>
public class SemiIconMaker : MonoBehaviour
{
}

/// <summary>Anything players can grab. A break impulse set on it is spent on the next frame: a valuable loses a tenth, a quarter or half of its worth.</summary>
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public bool lightBreakImpulse, mediumBreakImpulse, heavyBreakImpulse;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }

    public void DestroyPhysGrabObject() => Destroy(gameObject);

    private void Update()
    {
        if (!lightBreakImpulse && !mediumBreakImpulse && !heavyBreakImpulse)
        {
            return;
        }
        var valuable = GetComponent<ValuableObject>();
        if (valuable)
        {
            valuable.dollarValueCurrent *= heavyBreakImpulse ? 0.5f : mediumBreakImpulse ? 0.75f : 0.9f;
        }
        lightBreakImpulse = mediumBreakImpulse = heavyBreakImpulse = false;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isCart;
}

/// <summary>A door's hinge. Destroying it lets the door fall loose as a plain physics object.</summary>
public class PhysGrabHinge : MonoBehaviour
{
    public bool broken;
    public bool dead;

    public void DestroyHinge()
    {
        if (broken)
        {
            return;
        }
        broken = true;
        gameObject.layer = LayerMask.NameToLayer("PhysGrabObject");
        var rb = GetComponent<Rigidbody>();
        if (rb)
        {
            rb.isKinematic = false;
        }
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent = 1000f;
}

public class NotValuableObject : MonoBehaviour
{
    public bool hasHealth = true;
}
