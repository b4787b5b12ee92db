// Stand-in for the game's time warp: only the physics step, which here is Unity's fixed step.

public static class TimeWarp
{
    public static float fixedDeltaTime { get { return UnityEngine.Time.fixedDeltaTime; } }
}
