// Stand-in for Valheim's Player (the local player: messages, inventory, build mode, crafting); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        NoRayHits,
        NeedCraftingStation,
        HoeFloorTooHigh,
    }

    public static Player m_localPlayer;

    public Inventory m_inventory = new Inventory();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public bool m_noPlacementCost;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 10f;
    public float m_autoPickupRange = 2f;

    public PieceTable m_buildPieces;
    public float m_maxPlaceDistance = 5f;
    public int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    public int m_placeWaterRayMask = LayerMask.GetMask("Water");
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public float m_scrollCurrAmount;
    public GameObject m_placementGhost;
    public Piece m_placementGhostSource;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public float m_availableRefreshTimer;

    public override bool IsPlayer() => true;

    public override void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        base.OnDestroy();
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Message(type, msg, amount, icon, false);
    }

    // Only the local player's messages are shown, on the message HUD.
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool highlight)
    {
        // Only the message type and text reach the HUD here; amount, icon and highlight are
        // dropped. A message for a player who is not the local one is lost, whereas the game sends
        // it to that player's owner by RPC.
        if (this == m_localPlayer) MessageHud.ShowMessage(type, msg);
    }

    public void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        UpdatePlacement(true, Time.deltaTime);
        if (!InPlaceMode() && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"))) StartAttack();
        m_availableRefreshTimer += Time.deltaTime;
        if (m_availableRefreshTimer >= 1f) UpdateAvailablePiecesList();
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        // Stamina regrows at m_staminaRegen per second on every step, without the game's pause
        // after stamina is spent; for example dt 0.02 adds 0.2, capped at m_maxStamina.
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        if (this == m_localPlayer && !IsDead()) AutoPickup();
    }

    // Takes the items lying within the pickup range of the player's centre into the inventory. An
    // item taken (its ZDO gone) or owned by another peer stays where it is.
    public void AutoPickup()
    {
        Vector3 centre = GetCenterPoint();
        foreach (ItemDrop item in ItemDrop.s_instances.ToArray())
        {
            // Items are taken as soon as they are in range, with no check for space in the
            // inventory. The game instead draws each item towards the player first and leaves one
            // that does not fit.
            if (item == null || item.m_nview == null || !item.m_nview.IsOwner() || Vector3.Distance(item.transform.position, centre) > m_autoPickupRange) continue;
            m_inventory.AddItem(item.m_itemData);
            ZNetScene.instance.Destroy(item.gameObject);
        }
    }

    // --- Equipment and crafting ---

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        m_buildPieces = item != null ? item.m_shared.m_buildPieces : null;
        if (m_buildPieces != null)
        {
            // Equipping a build tool makes every piece on it known at once; in the game a piece
            // becomes known only after the player has come across its materials.
            foreach (GameObject prefab in m_buildPieces.m_pieces)
            {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null) m_knownRecipes.Add(piece.m_name);
            }
        }
        UpdateAvailablePiecesList();
        if (m_buildPieces == null) DestroyPlacementGhost();
    }

    // Equips the item of that prefab name, taking it from the inventory or adding one.
    public bool EquipItemByName(string prefabName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = m_inventory.GetItem(drop.m_itemData.m_shared.m_name);
        if (item == null)
        {
            item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            m_inventory.AddItem(item);
        }
        EquipItem(item);
        return true;
    }

    public bool SelectPiece(string name)
    {
        return m_buildPieces != null && m_buildPieces.SelectPiece(name);
    }

    public void UpdateAvailablePiecesList()
    {
        m_availableRefreshTimer = 0f;
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    public bool HaveRequirements(Piece piece)
    {
        // Only inventory counts are checked here. The game's version also refuses a piece whose
        // crafting station is not in range; this stub leaves that check to UpdatePlacementGhost,
        // so PieceTable.UpdateAvailable can enable such a piece.
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null || requirement.m_amount <= 0) continue;
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) return false;
        }
        return true;
    }

    // Whether the player can craft the recipe at that quality: the ingredients, and the station
    // in range at its level. With discover, only whether the ingredients have been seen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int itemQuality = 1)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            int have = m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            int amount = requirement.GetAmount(qualityLevel);
            if (discover ? amount > 0 && have == 0 : !m_noPlacementCost && have < amount) return false;
        }
        if (discover) return true;
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (required == null) return true;
        CraftingStation near = CraftingStation.HaveBuildStationInRange(required.m_name, transform.position);
        return near != null && near.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem == null) continue;
            int amount = qualityLevel == 0 ? requirement.m_amount : requirement.GetAmount(qualityLevel);
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount);
        }
    }

    // Crafts the item of that prefab name, as the crafting panel does at the station in range: the
    // next quality (1 for an item not held, else the held one's + 1), its station and level, its
    // requirements, then a new item or the held one raised. Returns what it made, or why not.
    public string Craft(string prefabName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        Recipe recipe = drop != null ? ObjectDB.instance.GetRecipe(drop.m_itemData) : null;
        if (recipe == null) return "no recipe for " + prefabName;
        ItemDrop.ItemData held = m_inventory.GetItem(drop.m_itemData.m_shared.m_name);
        int quality = held != null ? held.m_quality + 1 : 1;
        if (quality > drop.m_itemData.m_shared.m_maxQuality) return prefabName + " is already at its maximum quality " + held.m_quality;
        CraftingStation required = recipe.GetRequiredStation(quality);
        CraftingStation station = required != null ? CraftingStation.HaveBuildStationInRange(required.m_name, transform.position) : null;
        if (required != null && station == null) return "no " + required.m_name + " in range to craft " + prefabName;
        int level = recipe.GetRequiredStationLevel(quality);
        if (station != null && station.GetLevel() < level)
            return prefabName + " quality " + quality + " needs station level " + level + ", " + required.m_name + " is level " + station.GetLevel();
        if (!HaveRequirements(recipe, false, quality)) return "requirements missing for " + prefabName + " quality " + quality;
        ConsumeResources(recipe.m_resources, quality);
        if (held != null) held.m_quality = quality;
        else m_inventory.AddItem(prefabName, 1);
        UpdateAvailablePiecesList();
        return "crafted " + prefabName + " quality " + quality;
    }

    public void FaceLookDirection()
    {
        if (GameCamera.instance == null) return;
        Vector3 forward = GameCamera.instance.transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(forward.normalized);
    }

    // --- Build mode ---

    public bool InPlaceMode() => m_buildPieces != null;

    // Per-frame build input: the build menu, the ghost, rotation by wheel and placing on Attack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            DestroyPlacementGhost();
            return;
        }
        if (takeInput) UpdateBuildGuiInput();
        if (Hud.IsPieceSelectionVisible()) return;
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel != 0f)
        {
            m_scrollCurrAmount += wheel;
            m_placeRotation += m_scrollCurrAmount > 0f ? 1 : -1;
            m_scrollCurrAmount = 0f;
        }
        if (ZInput.GetButtonDown("JoyRotate")) m_placeRotation++;
        if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace"))
        {
            Piece selected = m_buildPieces.GetSelectedPiece();
            if (selected != null) TryPlacePiece(selected);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuildGuiInput()
    {
        if (ZInput.GetButtonDown("BuildMenu") || ZInput.GetButtonDown("JoyBuildMenu"))
            Hud.TogglePieceSelection();
    }

    // Moves the ghost of the selected piece to the aimed point and works out whether it may be
    // placed there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        if (selected == null)
        {
            DestroyPlacementGhost();
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (m_placementGhost == null || m_placementGhostSource != selected) SetupPlacementGhost(selected);
        if (!PieceRayTest(out Vector3 point, out Vector3 _, out Piece _, out Heightmap heightmap, out Collider _, false))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        m_placementStatus = PlacementStatus.Valid;
        if (selected.m_groundOnly && heightmap == null)
            m_placementStatus = PlacementStatus.Invalid;
        // Ground pieces may not lift the terrain more than 8 m above the generated ground.
        else if (selected.m_groundOnly && WorldGenerator.instance != null
                 && point.y - WorldGenerator.instance.GetHeight(point.x, point.z) > 8f)
            m_placementStatus = PlacementStatus.HoeFloorTooHigh;
        else if (!m_noPlacementCost && selected.m_craftingStation != null
                 && CraftingStation.HaveBuildStationInRange(selected.m_craftingStation.m_name, point) == null)
            m_placementStatus = PlacementStatus.NeedCraftingStation;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    public void SetupPlacementGhost(Piece piece)
    {
        DestroyPlacementGhost();
        // The ghost is a local copy: it gets no ZDO and runs no terrain operation.
        ZNetView.m_forceDisableInit = true;
        TerrainOp.m_forceDisableTerrainOps = true;
        try
        {
            m_placementGhost = Object.Instantiate(piece.gameObject, transform.position, Quaternion.identity);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
            TerrainOp.m_forceDisableTerrainOps = false;
        }
        m_placementGhost.name = piece.gameObject.name;
        foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        m_placementGhostSource = piece;
    }

    public void DestroyPlacementGhost()
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        m_placementGhostSource = null;
    }

    public void SetPlacementGhostValid(bool valid)
    {
        Piece piece = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        if (piece != null) piece.SetInvalidPlacementHeightlight(!valid);
    }

    // Casts from the camera along its aim; a hit counts within reach of the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        Transform aim = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (aim == null) return false;
        int mask = water ? m_placeRayMask | m_placeWaterRayMask : m_placeRayMask;
        Piece selected = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        float reach = m_maxPlaceDistance + (selected != null ? selected.m_extraPlacementDistance : 0f);
        if (!Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, 50f, mask) || hit.collider == null)
            return false;
        // Reach is measured from the camera here, whereas the game measures it from the player's
        // eye and also skips hits on colliders attached to a Rigidbody.
        if (Vector3.Distance(aim.position, hit.point) > reach) return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        if ((m_placeWaterRayMask & (1 << hit.collider.gameObject.layer)) != 0) waterSurface = hit.collider;
        return true;
    }

    // Builds the piece unless the placement, the cost or the stamina forbids it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!HaveRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        ItemDrop.ItemData tool = GetRightItem();
        float stamina = tool != null && tool.m_shared.m_attack != null ? tool.m_shared.m_attack.m_attackStamina : 0f;
        if (m_stamina < stamina)
        {
            Message(MessageHud.MessageType.Center, "$msg_staminarequired");
            return false;
        }
        Transform ghost = m_placementGhost.transform;
        PlacePiece(piece, ghost.position, ghost.rotation, true);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        m_stamina -= stamina;
        if (tool != null && tool.m_shared.m_useDurability)
            tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain);
        return true;
    }

    // Instantiates the piece; a hoe piece's TerrainOp applies as it wakes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        placed.name = piece.gameObject.name;
        if (doAttack && m_rightItem != null && m_zanim != null && m_rightItem.m_shared.m_attack != null)
        {
            FaceLookDirection();
            m_zanim.SetTrigger(m_rightItem.m_shared.m_attack.m_attackAnimation);
        }
        piece.m_placeEffect.Create(pos, rot);
    }
}
