namespace VikingQoL.Modules.Map
{
    internal static class EnemyMarkers
    {
        internal static void Tick() { }
    }
}
