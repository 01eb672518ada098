/*
 * An attribute allowed only on classes that stores one ConstructType value, readable through Type.
 */
using System;

namespace Remoting
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConstructClassAttribute : Attribute
    {
        public ConstructClassAttribute(ConstructType type)
        {
            this.Type = type;
        }

        public ConstructType Type { get; }
    }
}
