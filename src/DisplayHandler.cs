using CefSharp;

namespace LogisticalApp
{
    /// <summary>
    /// The browser's display handler, set in Browser.CreateInstance. It keeps the browser's
    /// default handling of titles, addresses and console messages.
    /// </summary>
    public class DisplayHandler : IDisplayHandler
    {
    }
}
