// Stands in for Prism.Logging (Prism.Core): ILoggerFacade with its Category/Priority, written from the app's calls.
namespace Prism.Logging
{
    public enum Category
    {
        Debug,
        Exception,
        Info,
        Warn
    }

    public enum Priority
    {
        None,
        High,
        Medium,
        Low
    }

    /// <summary>
    /// The app's logger (the toolkit's MitaroLogger) implements this; the container hands it to the view models.
    /// </summary>
    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority);
    }
}
