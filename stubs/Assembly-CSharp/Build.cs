// Stand-in for the Muck game: placing buildable items, and the boat.
using UnityEngine;

public partial class BuildManager : MonoBehaviour
{
    public static BuildManager Instance;
    public GameObject ghostItem;
    public int yRotation;
    InventoryItem currentItem;
    bool canBuild;
    Vector3 lastPosition;

    void Awake() => Instance = this;
    void NewestBuild() { canBuild = currentItem != null && currentItem.buildable; if (ghostItem != null) lastPosition = ghostItem.transform.position; }
    public GameObject BuildItem(int buildOwner, int itemID, int objectId, Vector3 position, int yRotation)
    {
        var item = ItemManager.Instance.allItems[itemID];
        var rotation = Quaternion.Euler(0f, yRotation, 0f);
        var built = item.prefab != null ? Instantiate(item.prefab, position, rotation) : new GameObject(item.name) { transform = { position = position, rotation = rotation } };
        built.GetComponentInChildren<Hitable>(true)?.SetId(objectId);
        ResourceManager.Instance.AddObject(objectId, built);
        ResourceManager.Instance.builds[objectId] = built;
        return built;
    }
}

public partial class BuildInfo : MonoBehaviour { public int ownerId = -1; }

public partial class BuildDestruction : MonoBehaviour { }

public partial class BuildSnappingInfo : MonoBehaviour { }

public partial class Boat : MonoBehaviour
{
    public static Boat Instance;
    bool sinking;
    void Awake() => Instance = this;
    void CheckForMap() { }
}
