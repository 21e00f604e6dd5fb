using CefSharp;

namespace EvvoTia
{
    /// <summary>
    /// The treemap's keyboard handler: the page gets every key as it is typed, none is taken
    /// for the program's own shortcuts.
    /// </summary>
    public class MyKeyboardHandler : IKeyboardHandler
    {
    }

    /// <summary>
    /// The treemap's request handler: the page loads what it asks for, with no requests
    /// blocked or rewritten.
    /// </summary>
    public class BrowserRequestHandler : IRequestHandler
    {
    }
}
