namespace TeldeTra
{
    /// <summary>Named footstep surface indices for the bull.</summary>
    internal enum BullSurface
    {
        Grass = 0,
        Dirt = 1,
        Gravel = 2,
        Rock = 3,
        Metal = 4,
        Wood = 5,
        Snow = 6,
        Water = 7
    }
}
