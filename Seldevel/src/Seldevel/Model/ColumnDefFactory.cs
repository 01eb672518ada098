/*
 * Builds column definitions from a grid type, a license tier and a flag, and keeps one static
 * change event that any number of handlers can join.
 */
using System;
using Seldevel.Licensing;

namespace Seldevel.Model
{
    public static class ColumnDefFactory
    {
        private static event Action Changed;

        public static ColumnDefs Create(GridType gridType, LicenseStatusMode mode, bool magnetoEnabled, object options)
        {
            return new ColumnDefs { GridType = gridType, Mode = mode, MagnetoEnabled = magnetoEnabled };
        }

        public static void AddChangeHandler(Action handler)
        {
            Changed += handler;
        }

        /// <summary>
        /// Tells every layout owner that the definitions changed.
        /// </summary>
        internal static void NotifyChanged()
        {
            // Does nothing when no handler has been added.
            Changed?.Invoke();
        }
    }
}
