namespace ExamplePlugin.libs
{
    /// <summary>
    /// How harpoons fire by themselves: each charge as it comes back, or all once stock is full.
    /// </summary>
    public enum AutoFirEngiMissileTypeEnum
    {
        single_单发,
        all_并发
    }
}
