/*
 * Turns placing a carver build piece into a voxel operation by patching Player. PlacePiece checks
 * the mode's Hoe unlock, aims at the terrain under the crosshair, and then either runs CarverApply
 * for the shaping modes, grabs a torn chunk already under the crosshair, or sends a tear request.
 * A tear finishes later: BeginAuthorityTear records the request id, and CompleteAuthorityTear
 * grabs the returned chunk only if that id still matches. Static fields carry state between
 * patches: s_lastApplySucceeded lets the TryPlacePiece postfix veto success, and s_dragChunk with
 * its distances drives DriveDrag on every UpdatePlacement postfix. The PieceRayTest and
 * UpdatePlacement prefixes change the ray mask, reach, cost and rotation for a single call, and a
 * finalizer or postfix puts them back.
 */
using HarmonyLib;
using UnityEngine;
using Ralderix.Unity;

namespace Ralderix.Patches
{
  // Carver tools are build pieces. Placing one applies its voxel operation at
  // the aimed terrain point instead of building anything. Tear is always
  // available; the shaping modes require their Hoe unlock levels.
  [HarmonyPatch(typeof(Player))]
  internal static class CarverPatches
  {
    /// <summary>
    /// World-unit range for every held-chunk distance. It is applied to grab distances, tear
    /// distances and pending tear distances alike.
    /// </summary>
    private const float MinDragDistance = 2f;
    private const float MaxDragDistance = 50f;

    /// <summary>
    /// Written by each carver path through PlacePiece and read by CarverTryPlacePiece. A refused
    /// mode, a grab or a failed apply leaves it false, so no success is reported and no swing
    /// animation plays.
    /// </summary>
    private static bool s_lastApplySucceeded;

    /// <summary>
    /// Returning false skips vanilla PlacePiece, so nothing is ever built for a carver piece. Any
    /// piece without a CarverOp goes through unchanged.
    /// </summary>
    [HarmonyPatch("PlacePiece"), HarmonyPrefix]
    private static bool CarverPlacePiece(Player __instance, Piece piece, Vector3 pos)
    {
      CarverOp op = piece != null ? piece.GetComponent<CarverOp>() : null;
      if (op == null)
        return true;

      string applyMessage;
      // Tear is exempt from the Hoe level check. Every other mode needs HoeProgression to enable
      // it for this player.
      if (
        op.Mode != CarverMode.Tear
        && !HoeProgression.IsModeEnabled(op.Mode, __instance)
      )
      {
        s_lastApplySucceeded = false;
        __instance.Message(
          MessageHud.MessageType.TopLeft,
          op.Mode.ToString().ToLowerInvariant() + ": unavailable at this Hoe level");
        return false;
      }

      // Prefer the point and normal of the terrain under the crosshair.
      Vector3 target = pos;
      Vector3 normal = Vector3.up;
      // While a carver is selected, the PieceRayTest prefix below limits this cast to the terrain
      // layer. If the cast misses, the placement position and a straight-up normal are used.
      if (__instance.PieceRayTest(
        out Vector3 point,
        out Vector3 pointNormal,
        out Piece _,
        out Heightmap _,
        out Collider _,
        false))
      {
        target = point;
        normal = pointNormal;
      }

      if (op.Mode == CarverMode.Tear)
      {
        // Only one tear at a time. A chunk still being held, or a nonzero pending request id (zero
        // means none), blocks a new tear until it is released or answered.
        if (DragActive || s_pendingAuthorityTearRequestId != 0)
        {
          s_lastApplySucceeded = false;
          __instance.Message(
            MessageHud.MessageType.TopLeft,
            DragActive
              ? "tear: already holding a chunk"
              : "tear: waiting for the terrain authority");
          return false;
        }

        // A chunk under the cast is grabbed instead of tearing new terrain.
        TornChunk grabbed = FindChunkOnRay(__instance, target, out float grabDistance);
        // Grabbing counts as not applied. The hit distance is at most 50 here because
        // FindChunkOnRay caps its ray, so the clamp mostly lifts near hits: a chunk at 0.8 is held
        // at 2.
        if (grabbed != null)
        {
          s_lastApplySucceeded = false;
          if (grabbed.TryGrab(__instance, out string grabMessage))
          {
            s_dragDistance = Mathf.Clamp(
              grabDistance,
              MinDragDistance,
              MaxDragDistance);
            s_dragChunk = grabbed;
          }

          if (!string.IsNullOrEmpty(grabMessage))
          {
            __instance.Message(MessageHud.MessageType.TopLeft, grabMessage);
          }
          return false;
        }

        // The torn chunk is picked up once the terrain authority reports it.
        s_lastApplySucceeded = VoxelZone.TearApply(
          target,
          CarverTool.GetRadius(CarverMode.Tear),
          out applyMessage,
          out ulong tearRequestId);
        // The hold distance is the camera-to-target distance, clamped. A target 63 away becomes
        // 50. With no camera the distance falls back to the minimum.
        if (s_lastApplySucceeded)
        {
          float tearDistance = GameCamera.instance != null
            ? Mathf.Clamp(
              Vector3.Distance(GameCamera.instance.transform.position, target),
              MinDragDistance,
              MaxDragDistance)
            : MinDragDistance;
          BeginAuthorityTear(tearRequestId, tearDistance);
        }
        if (!string.IsNullOrEmpty(applyMessage))
        {
          __instance.Message(MessageHud.MessageType.TopLeft, applyMessage);
        }
      }
      else
      {
        // The carve flag is true only for Carve. Every other shaping mode passes false to the same
        // call.
        s_lastApplySucceeded = VoxelZone.CarverApply(
          target,
          normal,
          CarverTool.GetRadius(op.Mode),
          op.Mode == CarverMode.Carve,
          out applyMessage);
        if (!string.IsNullOrEmpty(applyMessage))
          __instance.Message(MessageHud.MessageType.TopLeft, applyMessage);
      }

      // The attack animation of the right-hand item plays only after a successful apply. With an
      // empty right hand nothing is animated.
      if (s_lastApplySucceeded)
      {
        ItemDrop.ItemData right = __instance.GetRightItem();
        if (right != null)
        {
          __instance.FaceLookDirection();
          __instance.m_zanim.SetTrigger(right.m_shared.m_attack.m_attackAnimation);
        }
      }

      return false;
    }

    /// <summary>
    /// Stores the request id and the clamped distance for CompleteAuthorityTear to match. A second
    /// call overwrites the first, so an earlier request's answer is then ignored.
    /// </summary>
    internal static void BeginAuthorityTear(ulong requestId, float distance)
    {
      s_pendingAuthorityTearRequestId = requestId;
      s_pendingTearDistance = Mathf.Clamp(
        distance,
        MinDragDistance,
        MaxDragDistance);
    }

    internal static void CompleteAuthorityTear(
      ulong requestId,
      TornChunk chunk,
      string message)
    {
      // Answers for any request other than the latest pending one are dropped without showing
      // their message.
      if (requestId != s_pendingAuthorityTearRequestId)
        return;

      s_pendingAuthorityTearRequestId = 0;
      // A failed grab's own error is shown only when the authority sent no message. The
      // authority's message is shown even when no chunk came back.
      if (chunk != null && Player.m_localPlayer != null)
      {
        if (chunk.TryGrab(Player.m_localPlayer, out string grabError))
        {
          s_dragDistance = s_pendingTearDistance;
          s_dragChunk = chunk;
        }
        else if (string.IsNullOrEmpty(message))
        {
          message = grabError;
        }
      }

      if (!string.IsNullOrEmpty(message) && Player.m_localPlayer != null)
      {
        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
      }
    }

    /// <summary>
    /// Runs after vanilla TryPlacePiece has returned. A true result is flipped to false for a
    /// carver piece whose last apply did not succeed.
    /// </summary>
    [HarmonyPatch("TryPlacePiece"), HarmonyPostfix]
    private static void CarverTryPlacePiece(Piece piece, ref bool __result)
    {
      // A carver placement that did not apply must not report success.
      if (__result
        && piece != null
        && piece.GetComponent<CarverOp>() != null
        && !s_lastApplySucceeded)
      {
        __result = false;
      }
    }

    [HarmonyPatch("UpdatePlacementGhost"), HarmonyPostfix]
    private static void CarverAllowDeepSnowUnderground(Player __instance)
    {
      // Only the HoeFloorTooHigh status is overridden. Every other invalid status stays as vanilla
      // set it.
      if (__instance.m_placementStatus != Player.PlacementStatus.HoeFloorTooHigh)
        return;

      GameObject ghost = __instance.m_placementGhost;
      Piece piece = ghost != null ? ghost.GetComponent<Piece>() : null;
      if (piece == null || piece.GetComponent<CarverOp>() == null)
        return;

      // The ghost becomes valid only when VoxelZone both answers and reports the position as
      // sky-occluded.
      if (VoxelZone.TryGetSkyOccluded(ghost.transform.position, out bool occluded)
        && occluded)
      {
        __instance.m_placementStatus = Player.PlacementStatus.Valid;
        __instance.SetPlacementGhostValid(true);
      }
    }

    /// <summary>
    /// A value of -1 means the terrain layer mask has not been looked up yet. The lookup happens on
    /// first use.
    /// </summary>
    private static int s_terrainRayMask = -1;

    /// <summary>
    /// __state carries the original mask and reach to the finalizer. It stays null for water casts
    /// and for non-carver pieces, so the finalizer then leaves the player untouched.
    /// </summary>
    [HarmonyPatch("PieceRayTest"), HarmonyPrefix]
    private static void CarverPieceRayMask(
      Player __instance,
      bool water,
      out (int Mask, float Distance)? __state)
    {
      __state = null;
      if (water)
        return;

      Piece pending = __instance.m_buildPieces != null
        ? __instance.m_buildPieces.GetSelectedPiece()
        : null;
      CarverOp op = pending != null ? pending.GetComponent<CarverOp>() : null;
      if (op == null)
        return;

      if (s_terrainRayMask < 0)
        s_terrainRayMask = LayerMask.GetMask("terrain");

      // Scoping the raycast itself makes carvers aim at the raw terrain
      // surface.
      __state = (__instance.m_placeRayMask, __instance.m_maxPlaceDistance);
      __instance.m_placeRayMask = s_terrainRayMask;

      // The shaping modes use the reach granted by their Hoe level; tear
      // keeps the vanilla reach.
      if (op.Mode != CarverMode.Tear)
      {
        float maximumDistance = HoeProgression.GetMaximumDistance(op.Mode, __instance);
        // A maximum of zero or less keeps the vanilla reach.
        if (maximumDistance > 0)
          __instance.m_maxPlaceDistance = maximumDistance;
      }
    }

    /// <summary>
    /// As a finalizer this runs even if PieceRayTest throws, so the terrain-only mask and the
    /// changed reach cannot outlive the call.
    /// </summary>
    [HarmonyPatch("PieceRayTest"), HarmonyFinalizer]
    private static void CarverPieceRayMaskRestore(
      Player __instance,
      (int Mask, float Distance)? __state)
    {
      if (__state != null)
      {
        __instance.m_placeRayMask = __state.Value.Mask;
        __instance.m_maxPlaceDistance = __state.Value.Distance;
      }
    }

    /// <summary>
    /// Only shaping modes get the cost override. The finalizer below ends the override on every
    /// UpdatePlacement, whether or not one was begun.
    /// </summary>
    [HarmonyPatch("UpdatePlacement"), HarmonyPrefix]
    private static void CarverPlacementCost(Player __instance)
    {
      if (!__instance.InPlaceMode() || __instance.IsDead())
        return;

      Piece pending = __instance.m_buildPieces != null
        ? __instance.m_buildPieces.GetSelectedPiece()
        : null;
      CarverOp op = pending != null ? pending.GetComponent<CarverOp>() : null;
      if (op != null && op.Mode != CarverMode.Tear)
        HoeProgression.BeginPlacementCostOverride(op.Mode, __instance);
    }

    [HarmonyPatch("UpdatePlacement"), HarmonyFinalizer]
    private static void CarverPlacementCostRestore()
    {
      HoeProgression.EndPlacementCostOverride();
    }

    // Rotation snapshot captured before UpdatePlacement and restored
    // afterward, so the wheel adjusts the carver radius instead of rotating
    // the ghost. With the build menu open no snapshot is taken.
    [HarmonyPatch("UpdatePlacement"), HarmonyPrefix]
    private static void CarverRotationSnapshot(Player __instance, out (int Placement, float Scroll)? __state)
    {
      __state = null;
      if (!__instance.InPlaceMode() || Hud.IsPieceSelectionVisible())
        return;

      Piece pending = __instance.m_buildPieces != null
        ? __instance.m_buildPieces.GetSelectedPiece()
        : null;
      if (pending == null || pending.GetComponent<CarverOp>() == null)
        return;

      // Records the rotation and scroll state before vanilla input can change them, so the postfix
      // can undo the change.
      __state = (__instance.m_placeRotation, __instance.m_scrollCurrAmount);
    }

    [HarmonyPatch("UpdatePlacement"), HarmonyPostfix]
    private static void CarverUpdatePlacement(
      Player __instance,
      bool takeInput,
      (int Placement, float Scroll)? __state)
    {
      // Runs before the selected-piece check so that switching away from tear still reaches
      // DriveDrag, which then drops the chunk.
      DriveDrag(__instance, takeInput);

      int mouseRotation = 0;
      if (__state != null)
      {
        // The change vanilla made this frame is measured and then undone. A rotation of 3 before
        // and 4 after gives mouseRotation 1 and restores 3.
        mouseRotation = __instance.m_placeRotation - __state.Value.Placement;
        __instance.m_placeRotation = __state.Value.Placement;
        __instance.m_scrollCurrAmount = __state.Value.Scroll;
      }

      Piece pending = __instance.m_buildPieces != null
        ? __instance.m_buildPieces.GetSelectedPiece()
        : null;
      CarverOp op = pending != null ? pending.GetComponent<CarverOp>() : null;
      if (op == null)
        return;

      GameObject ghost = __instance.m_placementGhost;

      if (!takeInput || !__instance.InPlaceMode() || Hud.IsPieceSelectionVisible() || DragActive)
      {
        SetRadiusVisual(ghost, op.Mode, false);
        return;
      }

      float wheel = ZInput.GetMouseScrollWheel();
      // The mouse wheel resizes only while Run is held. Otherwise, on an active gamepad, the sign
      // of the undone rotation step is used. A wheel of -0.1 with Run held gives -1.
      float direction = wheel != 0f && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"))
        ? Mathf.Sign(wheel)
        : ZInput.IsGamepadActive() && mouseRotation != 0
          ? Mathf.Sign(mouseRotation)
          : 0f;
      if (direction != 0f)
      {
        float radius = CarverTool.AdjustRadius(op.Mode, direction);
        __instance.Message(
          MessageHud.MessageType.Center,
          $"{op.Mode} radius: {radius:0.##} m");
      }

      SetRadiusVisual(ghost, op.Mode, true);
    }

    private static void SetRadiusVisual(GameObject ghost, CarverMode mode, bool visible)
    {
      if (ghost == null)
        return;

      // The ghost is scaled to the diameter, so a radius of 1.5 gives a scale of 3.
      ghost.transform.localScale = Vector3.one * (CarverTool.GetRadius(mode) * 2f);

      // The radius marker is a child of the ghost and is shown only while
      // the radius can be adjusted.
      Transform radiusVisual = ghost.transform.Find("radius_visual");
      if (radiusVisual != null)
        radiusVisual.gameObject.SetActive(visible);
    }

    /// <summary>
    /// The build menu input is suppressed while a chunk is being dragged.
    /// </summary>
    [HarmonyPatch("UpdateBuildGuiInput"), HarmonyPrefix]
    private static bool SuppressBuildMenuDuringDrag()
    {
      // Returning false skips vanilla build-menu handling while dragging. This leaves the
      // BuildMenu press free for DriveDrag to shoot the chunk.
      return !DragActive;
    }

    /// <summary>
    /// The chunk currently held by the local player, if any.
    /// </summary>
    private static TornChunk s_dragChunk;
    private static float s_dragDistance;
    private static float s_pendingTearDistance;
    private static ulong s_pendingAuthorityTearRequestId;

    /// <summary>
    /// A chunk that has stopped dragging no longer counts as held, even before DriveDrag clears the
    /// field.
    /// </summary>
    private static bool DragActive => s_dragChunk != null && s_dragChunk.IsDragging;

    private static void DriveDrag(Player player, bool takeInput)
    {
      if (s_dragChunk == null)
        return;

      // The chunk ended its own drag, so it is forgotten without an EndDrag call.
      if (!s_dragChunk.IsDragging)
      {
        s_dragChunk = null;
        return;
      }

      Transform cameraRoot = GameCamera.instance != null ? GameCamera.instance.transform : null;
      bool validPlayer = takeInput && cameraRoot != null
        && player != null && !player.IsDead() && player.InPlaceMode()
        && SelectedTear(player);
      bool attackHeld = ZInput.GetButton("Attack") || ZInput.GetButton("JoyPlace");

      // Checks run in a fixed order: release first, then shoot, then break apart. A frame that
      // both releases the button and presses a key only releases.
      if (!validPlayer || !attackHeld)
      {
        // Drop conditions: releasing the button or leaving the tear tool
        // lets the chunk go at rest.
        s_dragChunk.EndDrag(TornChunk.DropMode.Release, Vector3.zero, 0f);
        s_dragChunk = null;
        return;
      }
      if (ZInput.GetButtonDown("BuildMenu") || ZInput.GetButtonDown("JoyBuildMenu"))
      {
        // Menu key while held shoots the chunk along the line of sight.
        s_dragChunk.EndDrag(
          TornChunk.DropMode.Shoot,
          cameraRoot.forward,
          CarverTool.TearLaunchSpeed);
        s_dragChunk = null;
        return;
      }
      if (ZInput.GetButtonDown("Remove") || ZInput.GetButtonDown("JoyRemove"))
      {
        // Remove key while held releases the chunk and breaks it apart.
        TornChunk held = s_dragChunk;
        s_dragChunk = null;
        held.EndDrag(TornChunk.DropMode.Release, Vector3.zero, 0f);
        held.BreakDown();
        return;
      }

      // Hold the chunk at its drag distance, but stop it short of whatever
      // is actually nearer.
      float distance = s_dragDistance;
      // Hits on the held chunk's own rigidbody are ignored, and the nearest other hit limits the
      // distance. With a drag distance of 10 and a wall at 4 the chunk is held at 3.25. With the
      // wall at 2, the 1.5 floor applies.
      int hitCount = Physics.RaycastNonAlloc(
        cameraRoot.position,
        cameraRoot.forward,
        s_dragRayHits,
        distance,
        player.m_placeRayMask);
      float terrainDistance = float.MaxValue;
      for (int i = 0; i < hitCount; i++)
      {
        RaycastHit hit = s_dragRayHits[i];
        bool self = hit.collider != null
          && hit.collider.attachedRigidbody != null
          && hit.collider.attachedRigidbody.gameObject == s_dragChunk.gameObject;
        if (!self && hit.distance < terrainDistance)
          terrainDistance = hit.distance;
      }
      if (terrainDistance < distance)
        distance = Mathf.Max(1.5f, terrainDistance - 0.75f);
      s_dragChunk.SetDragTarget(cameraRoot.position + cameraRoot.forward * distance);
    }

    /// <summary>
    /// A shared buffer for both camera rays. Hits beyond the first 16 are lost.
    /// </summary>
    private static readonly RaycastHit[] s_dragRayHits = new RaycastHit[16];

    /// <summary>Nearest torn chunk along the camera ray.</summary>
    /// <remarks>
    /// The ray is limited to the aimed terrain point and to the maximum drag
    /// distance; a chunk is found through its collider's attached rigidbody.
    /// </remarks>
    private static TornChunk FindChunkOnRay(
      Player player,
      Vector3 terrainPoint,
      out float distance)
    {
      distance = 0f;
      Transform camera = GameCamera.instance != null
        ? GameCamera.instance.transform
        : null;
      if (camera == null)
        return null;

      // The ray stops at the aimed terrain point or at 50, whichever is nearer. With terrain 8
      // away, only chunks within 8 can be found.
      float maximumDistance = Mathf.Min(
        MaxDragDistance,
        Vector3.Distance(camera.position, terrainPoint));
      int hitCount = Physics.RaycastNonAlloc(
        camera.position,
        camera.forward,
        s_dragRayHits,
        maximumDistance,
        player.m_placeRayMask);
      TornChunk found = null;
      for (int i = 0; i < hitCount; i++)
      {
        RaycastHit hit = s_dragRayHits[i];
        Rigidbody body = hit.collider != null ? hit.collider.attachedRigidbody : null;
        TornChunk chunk = body != null ? body.GetComponent<TornChunk>() : null;
        // RaycastNonAlloc does not sort its hits, so the nearest chunk is chosen by comparing
        // distances.
        if (chunk != null && (found == null || hit.distance < distance))
        {
          found = chunk;
          distance = hit.distance;
        }
      }
      return found;
    }

    /// <summary>
    /// True only while the selected build piece is a tear carver. DriveDrag uses this to drop the
    /// chunk when the tool changes.
    /// </summary>
    private static bool SelectedTear(Player player)
    {
      Piece pending = player.m_buildPieces != null
        ? player.m_buildPieces.GetSelectedPiece()
        : null;
      CarverOp op = pending != null ? pending.GetComponent<CarverOp>() : null;
      return op != null && op.Mode == CarverMode.Tear;
    }
  }

  // Keep the normal preview tint for carver pieces instead of the red
  // invalid-placement highlight.
  [HarmonyPatch(typeof(Piece), nameof(Piece.SetInvalidPlacementHeightlight))]
  internal static class CarverHighlightPatches
  {
    /// <summary>
    /// Returning false skips the vanilla highlight for any piece with a CarverOp.
    /// </summary>
    [HarmonyPrefix]
    private static bool KeepCarverPreviewWhite(Piece __instance)
    {
      return __instance.GetComponent<CarverOp>() == null;
    }
  }
}
