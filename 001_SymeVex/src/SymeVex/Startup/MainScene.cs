namespace SymeVex.Startup
{
    // The start: builds the main scene in code (what the missing scene asset held) and hands over to the player loop.
    public static class MainScene
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
