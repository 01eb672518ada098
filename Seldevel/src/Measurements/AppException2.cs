/*
 * An exception type with no added state; each constructor passes its arguments to
 * System.Exception.
 */
namespace Measurements
{
    public class AppException2 : System.Exception
    {
        public AppException2()
        { }

        public AppException2(string message): base(message)
        { }

        /// <summary>
        /// Keeps the causing exception available through InnerException.
        /// </summary>
        public AppException2(string message, System.Exception innerException): base(message, innerException)
        { }
    }
}
