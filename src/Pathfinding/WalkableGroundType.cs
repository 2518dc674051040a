namespace Ceville.Pathfinding
{
    /// <summary>
    /// The kind of ground a navigation-mesh triangle is made of, taken from its sub-mesh material
    /// (see GraphTriangle.GetWalkableGroundTypeFromString). It picks the footstep sounds in
    /// Move.GetWalkSoundFilenameFromGroundType; Unknown plays none.
    /// </summary>
    public enum WalkableGroundType
    {
        Unknown,
        Stone,
        Wood,
        Carpet,
        Sand,
        Pebbles,
        Straw,
        Grass,
        Mud
    }
}
