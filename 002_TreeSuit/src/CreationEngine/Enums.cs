namespace CreationEngine
{
    /// <summary>
    /// Physics material of a body; pairs of them get contact callbacks through MaterialIDManager.
    /// </summary>
    public enum MaterialTypes { Default, Player, Enemy, Animal }

    /// <summary>
    /// Shape of a created object's body. Cylinder and Enemy stand upright with the size's x as
    /// diameter; Convex wraps the entity's box; Box is the scaled bounding box.
    /// </summary>
    public enum CollisionTypes { Box, Cylinder, Enemy, Convex }

    /// <summary>
    /// ThirdPerson: the player's camera follows it from behind (Player.UpdateCamera).
    /// </summary>
    public enum CameraTypes { ThirdPerson }

    /// <summary>
    /// Names the particle template "Explosion" + value.
    /// </summary>
    public enum ExplosionTypes { Large, Medium }
}
