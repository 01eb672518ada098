/*
 * Exception whose parameterless constructor takes its message from ErrorMessages.GW(), while the
 * other constructor passes a given message and inner exception to Exception.
 */
#region

using System;

#endregion

namespace Seldevel.Controller {
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class RequiresImportToStartException : Exception {
        public RequiresImportToStartException()
            : base(global::ErrorMessages.GW()) {
        }

        public RequiresImportToStartException(string msg, Exception inner)
            : base(msg, inner) {
        }
    }
}
