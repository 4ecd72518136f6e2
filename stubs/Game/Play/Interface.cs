// Stand-in for Valheim's GameCamera, Hud, MessageHud, ZInput, SystemResourceManager, DUtils and RenderGroupSystem (camera, HUD state, input, small helpers); not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

// First-person camera at the local player's eyes; LookAt aims it (and keeps aiming) at a point.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_eyeHeight = 1.6f;
    public bool m_haveLookTarget;
    public Vector3 m_lookTarget;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void LookAt(Vector3 point)
    {
        m_lookTarget = point;
        m_haveLookTarget = true;
        UpdateCamera();
    }

    public void LateUpdate()
    {
        UpdateCamera();
    }

    public void UpdateCamera()
    {
        Player player = Player.m_localPlayer;
        if (player != null) transform.position = player.transform.position + Vector3.up * m_eyeHeight;
        Vector3 direction = m_lookTarget - transform.position;
        if (m_haveLookTarget && direction.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(direction.normalized);
    }
}

public class Hud : MonoBehaviour
{
    public static bool s_pieceSelectionVisible;

    public static bool IsPieceSelectionVisible() => s_pieceSelectionVisible;

    public static void TogglePieceSelection()
    {
        s_pieceSelectionVisible = !s_pieceSelectionVisible && Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static readonly List<string> s_shown = new List<string>();

    // Where shown messages go; the stand-in prints them.
    public static Action<MessageType, string> Output = (type, text) => Console.WriteLine("[" + type + "] " + text);

    public static MessageHud instance;
    public ZRoutedRpc m_registeredRpc;

    public static void ShowMessage(MessageType type, string text)
    {
        s_shown.Add(text);
        Output?.Invoke(type, text);
    }

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Messages sent to this peer through the routed RPC "ShowMessage".
    public void Update()
    {
        if (ZRoutedRpc.instance == null || m_registeredRpc == ZRoutedRpc.instance) return;
        m_registeredRpc = ZRoutedRpc.instance;
        m_registeredRpc.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    public void RPC_ShowMessage(long sender, int type, string text) => ShowMessage((MessageType)type, text);
}

// Buttons, wheel and gamepad state. The host sets them: SetButton holds a button,
// PressButton holds it for one frame; Down is true on the first frame a button is held.
public static class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static readonly HashSet<string> s_down = new HashSet<string>();
    private static readonly HashSet<string> s_releaseAfterFrame = new HashSet<string>();
    private static float s_wheel;
    private static bool s_gamepadActive;
    private static GameObject s_frameObject;

    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_down.Contains(name);
    public static float GetMouseScrollWheel() => s_wheel;
    public static bool IsGamepadActive() => s_gamepadActive;

    public static void SetButton(string name, bool held)
    {
        EnsureFrameObject();
        if (held && s_held.Add(name)) s_down.Add(name);
        if (!held) s_held.Remove(name);
    }

    public static void PressButton(string name)
    {
        SetButton(name, true);
        s_releaseAfterFrame.Add(name);
    }

    // The wheel delta for the next frame.
    public static void SetMouseScrollWheel(float delta)
    {
        EnsureFrameObject();
        s_wheel = delta;
    }

    // Ends a frame's one-frame input; run from the LateUpdate of ZInputFrame.
    public static void EndFrame()
    {
        s_down.Clear();
        foreach (string name in s_releaseAfterFrame) s_held.Remove(name);
        s_releaseAfterFrame.Clear();
        s_wheel = 0f;
    }

    private static void EnsureFrameObject()
    {
        if (s_frameObject == null) s_frameObject = new GameObject("_ZInput").AddComponent<ZInputFrame>().gameObject;
    }
}

public class ZInputFrame : MonoBehaviour
{
    public void LateUpdate() => ZInput.EndFrame();
}

public static class SystemResourceManager
{
    public static int s_loadingScreenDepth;

    public static void PopIsInLoadingScreen() => s_loadingScreenDepth = Mathf.Max(0, s_loadingScreenDepth - 1);
}

public static class DUtils
{
    public static float SmoothStep(float p_Min, float p_Max, float p_X)
    {
        float t = Mathf.Clamp01((p_X - p_Min) / (p_Max - p_Min));
        return t * t * (3f - 2f * t);
    }
}

public enum RenderGroup
{
    Always,
    Overworld,
    Interior,
    VoxelTerrain,
}

// Which render groups are drawn; subscribers hear every change, and their current state on registering.
public static class RenderGroupSystem
{
    public delegate void GroupChangedHandler(bool shouldRender);

    private static readonly Dictionary<RenderGroup, GroupChangedHandler> s_handlers = new Dictionary<RenderGroup, GroupChangedHandler>();
    private static readonly Dictionary<RenderGroup, bool> s_active = new Dictionary<RenderGroup, bool>();

    public static bool IsGroupActive(RenderGroup group) => !s_active.TryGetValue(group, out bool active) ? group != RenderGroup.Interior : active;

    public static bool Register(RenderGroup group, GroupChangedHandler handler)
    {
        if (handler == null) return false;
        s_handlers.TryGetValue(group, out GroupChangedHandler existing);
        s_handlers[group] = existing + handler;
        handler(IsGroupActive(group));
        return true;
    }

    public static bool Unregister(RenderGroup group, GroupChangedHandler handler)
    {
        if (handler == null || !s_handlers.TryGetValue(group, out GroupChangedHandler existing)) return false;
        s_handlers[group] = existing - handler;
        return true;
    }
}
