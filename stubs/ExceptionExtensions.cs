// Stand-in for the exception extensions of the maker's common library.
using System.Text;

namespace System
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Every message down the inner exceptions, one a line, then the stack trace.
        /// </summary>
        public static string GetAllMessagesAndStackTrace(this Exception exception)
        {
            var text = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                text.AppendLine(current.Message);
            }
            return text.Append(exception.StackTrace).ToString();
        }

        /// <summary>
        /// The exception's own message alone.
        /// </summary>
        public static string GetCleanMessage(this Exception exception)
        {
            return exception.Message;
        }
    }
}

namespace Fenlalio.CommonLibrary.Exceptions
{
    /// <summary>
    /// The library's namespace of exception helpers, which the agent imports. Its class shares the
    /// name of System.ExceptionExtensions, which is why the agent names that one by an alias; the
    /// agent calls nothing of this one.
    /// </summary>
    public static class ExceptionExtensions
    {
    }
}
