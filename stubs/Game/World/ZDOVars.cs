// Stand-in for Valheim's ZDOVars (the hashed keys of ZDO values); not the game's code.
public static class ZDOVars
{
    public static int s_TCData = "TCData".GetStableHashCode();
    public static int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static int s_bodyAVelHash = "body_avel".GetStableHashCode();
    public static int s_location = "location".GetStableHashCode();
    public static int s_piece = "piece".GetStableHashCode();
    public static int s_scaleHash = "scale".GetStableHashCode();
    public static int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static int s_seed = "seed".GetStableHashCode();
    public static int s_spawnTime = "spawn_time".GetStableHashCode();
    public static int s_terrainModifierTimeCreated = "terrainModifierTimeCreated".GetStableHashCode();
}
