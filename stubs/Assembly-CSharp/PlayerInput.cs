// Stand-in for the Muck game: the local player's movement, input, menus, camera and hotbar.
using UnityEngine;

public class PlayerMovement : MonoBehaviour
{
    public static PlayerMovement Instance;
    public Transform playerCam, orientation;
    public LayerMask whatIsGround;
    public bool dead, grounded, crouching, sliding;
    float moveSpeed = 4500f, maxWalkSpeed = 6.5f, maxRunSpeed = 13f, maxSpeed = 6.5f, swimSpeed = 50f;
    Vector2 input;
    bool sprinting;

    public void Awake() { Instance = this; }
    public void Update() { }
    public Rigidbody GetRb() => GetComponent<Rigidbody>();
    public Vector3 GetVelocity() => GetRb() != null ? GetRb().velocity : Vector3.zero;
    public bool IsUnderWater() => World.Instance != null && transform.position.y < World.Instance.water.position.y;
    public void SetInput(Vector2 dir, bool crouching, bool jumping, bool sprinting)
    {
        input = dir; this.sprinting = sprinting;
        if (crouching && !this.crouching) StartCrouch();
        this.crouching = crouching;
    }
    public void StartCrouch() { crouching = true; }
    public void Movement()
    {
        if (dead) return;
        float speed = sprinting ? maxRunSpeed : maxWalkSpeed;
        transform.position += new Vector3(input.x, 0f, input.y) * speed * Time.deltaTime;
    }
}

public class PlayerInput : MonoBehaviour
{
    public static PlayerInput Instance;
    public static float sensMultiplier = 1f;
    public bool active = true;
    public float sensitivity = 50f;
    public Vector3 cameraRot;
    public bool crouching { get; private set; }
    float x, y;

    public void Awake() { Instance = this; }
    public Vector2 GetAxisInput() => new Vector2(x, y);
    public void MyInput() { if (!active) x = y = 0f; }
    public void Look() { }
    public void FixedUpdate() { }
}

public class OtherInput : MonoBehaviour
{
    public enum CraftingState { }
    public static OtherInput Instance;
    public static bool lockCamera;
    public bool paused;
    public GameObject pauseUi, settingsUi, crosshair;
    public CraftingUI workbench, anvil;
    public ChestUI chest;
    public Chest currentChest;
    bool inventoryOpen;

    public void Awake() { Instance = this; }
    public void Update() { }
    public void ToggleInventory(CraftingState state)
    {
        inventoryOpen = !inventoryOpen;
        if (!inventoryOpen) currentChest = null;
    }
    public bool OtherUiActive() => inventoryOpen;
    public bool IsAnyMenuOpen() => paused || inventoryOpen;
}

public class MoveCamera : MonoBehaviour
{
    public enum CameraState { Player, FreeCam, Spectator }
    public static MoveCamera Instance;
    public CameraState state;
    public LayerMask whatIsGround;
    public Camera gunCamera;
    public PlayerInput playerInput;
    Transform target, playerTarget;
    float desiredX, yRotation;
    Vector3 cameraRot, desiredSpectateRotation;
    int spectatingId;

    public void Awake() { Instance = this; }
    public void FreeCam() { yRotation = desiredX; cameraRot = new Vector3(desiredX, yRotation, 0f); }
    public void SpectateCamera()
    {
        if (GameManager.players.TryGetValue(spectatingId, out PlayerManager p) && p != null) target = p.transform;
        if (target != null) transform.position = target.position;
    }
}

public class Hotbar : MonoBehaviour
{
    public static Hotbar Instance;
    public InventoryItem currentItem;

    public void Awake() { Instance = this; }
    public void Update() { }
    public void UpdateHotbar() { }
    public void UseItem(int amount)
    {
        if (currentItem == null) return;
        currentItem.amount -= amount;
        if (currentItem.amount <= 0) currentItem = null;
    }
}
