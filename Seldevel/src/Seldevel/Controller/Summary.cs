/*
 * Pairs a list of session IDs with a GUID string made once per instance, so equal lists still get
 * distinct IDs.
 */
using System;

namespace Seldevel.Controller
{
    public class Summary : ISummary
    {
        private readonly string uniqueID = Guid.NewGuid().ToString();

        public Summary(string[] sessionIDs)
        {
            this.SessionIDs = sessionIDs;
        }

        public string[] SessionIDs { get; }

        public string GetUniqueID()
        {
            return this.uniqueID;
        }
    }
}
