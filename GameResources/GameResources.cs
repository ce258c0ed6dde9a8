namespace GameResources
{
    /// <summary>
    /// Holds the game's pages as manifest resources named "GameResources.Resources." + file name.
    /// CefSharpSchemeHandler creates one so that this assembly is loaded before it reads them.
    /// </summary>
    public class GameResources
    {
    }
}
