// Stands in for Prism.Logging's default logger (Prism.Core), written from the app's calls; used only
// when the app registers no ILoggerFacade of its own.
using System.Diagnostics;

namespace Prism.Logging
{
    internal sealed class DebugLogger : ILoggerFacade
    {
        public void Log(string message, Category category, Priority priority)
        {
            Debug.WriteLine($"{category.ToString().ToUpperInvariant()}: {message}. Priority: {priority}.");
        }
    }
}
