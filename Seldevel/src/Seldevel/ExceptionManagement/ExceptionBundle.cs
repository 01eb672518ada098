/*
 * Copies an exception's type name, message and stack trace into settable properties and serializes
 * them with Json.NET. The parameterless constructor leaves every property at its default so the
 * values can be filled in later.
 */
using System;
using Newtonsoft.Json;

namespace Seldevel.ExceptionManagement
{
    /// <summary>
    /// An error as it is kept and sent to the hub.
    /// </summary>
    public class ExceptionBundle
    {
        public ExceptionBundle()
        {
        }

        public ExceptionBundle(Exception exception)
        {
            this.TypeName = exception.GetType().FullName;
            this.Message = exception.Message;
            this.StackTrace = exception.StackTrace;
            // The cloud ID is copied only when the exception's data holds a long under that key;
            // otherwise CloudID stays 0.
            if (exception.Data[C.ScreenResources.ErrorExceptionBundleID] is long cloudID) this.CloudID = cloudID;
        }

        public long CloudID { get; set; }
        public string TypeName { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }

        public string ToJson(Formatting formatting)
        {
            return JsonConvert.SerializeObject(this, formatting);
        }
    }
}
