// Stand-in for the end of the game process (every object gone, the game's static state back to a fresh start), so the host can start a second session in the same process; not the game's or Unity's code.
using UnityEngine;

public static class StandInProcess
{
    // Destroys every live GameObject except keep (and its children), as Unity does when the
    // application ends: OnDisable and OnDestroy run.
    public static void DestroyAllGameObjects(GameObject keep = null)
    {
        for (int pass = 0; pass < 8; pass++)
        {
            bool any = false;
            foreach (GameObject go in GameObject.s_All.Snapshot())
            {
                if (!Object.IsAlive(go) || go == keep || !ReferenceEquals(go.transform.m_Parent, null)) continue;
                any = true;
                Object.DestroyImmediate(go);
            }
            if (!any) return;
        }
    }

    // The game's and the libraries' statics as a new process has them. The console's command
    // table stays: the game fills it once per process, and so does the mod's console patch.
    public static void Reset()
    {
        VanillaContent.Prefabs.Clear();
        VanillaContent.Locations.Clear();
        VanillaContent.Environments.Clear();
        VanillaContent.WeatherEnvironments.Clear();
        VanillaContent.Recipes.Clear();
        VanillaContent.Items.Clear();
        VanillaContent.Container = null;
        VanillaContent.PlaceholderIcon = null;
        VanillaContent.ObjectDB = null;
        VanillaContent.Terminal = null;
        VanillaContent.GameMain = null;
        VanillaContent.HoePieceTable = null;
        VanillaContent.Workbench = null;
        VanillaContent.s_setup = false;

        Jotunn.Managers.PrefabManager.StandInReset();
        Jotunn.Managers.ItemManager.StandInReset();
        Jotunn.Managers.PieceManager.StandInReset();

        ZNet.instance = null;
        ZNet.m_world = null;
        ZNet.m_loadError = false;
        ZNet.SetNetwork(-1, false, null);
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        ZDOExtraData.Reset();
        ZNetScene.instance = null;
        ZoneSystem.instance = null;
        ClutterSystem.instance = null;
        HeightmapBuilder.instance = null;
        WorldGenerator.instance = null;
        ZNetView.m_forceDisableInit = false;
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        TerrainOp.m_forceDisableTerrainOps = false;

        Game.instance = null;
        Player.m_localPlayer = null;
        GameCamera.instance = null;
        MessageHud.instance = null;
        MessageHud.s_shown.Clear();
        Hud.s_pieceSelectionVisible = false;
        EnvMan.instance = null;
        ObjectDB.instance = null;
        Pathfinding.instance = null;
        MonoUpdaters.instance = null;
        Terminal.instance = null;
        SystemResourceManager.s_loadingScreenDepth = 0;
    }
}
