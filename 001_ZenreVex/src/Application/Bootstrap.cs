namespace ZenreVex.Application
{
    /// <summary>
    /// Builds the container from the active configuration and hands the worksheet functions
    /// their client.
    /// </summary>
    public static class Bootstrap
    {
        public static void Init()
        {
            DIEngine.Register();
            UserDefinedFunctions.Initialize();
        }
    }
}
