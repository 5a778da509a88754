namespace ExamplePlugin.libs
{
    /// <summary>
    /// Turret choices. Each name is a label and a master prefab name joined by '_', which
    /// HookPlaceTurret splits; EngiMonsterMaster keeps the turret an ally already had.
    /// </summary>
    public enum TurretEnum
    {
        工程师普通机枪塔_EngiTurretMaster,
        工程师移动炮塔_EngiWalkerTurretMaster,
        工程师_EngiMonsterMaster
    }
}
