using Seldevel.Licensing;

namespace Seldevel.Model
{
    /// <summary>
    /// The column layout of a grid.
    /// </summary>
    public class ColumnDefs
    {
        public GridType GridType { get; set; }
        public LicenseStatusMode Mode { get; set; }
        public bool MagnetoEnabled { get; set; }
        public StatDefinitionSet StatDefs { get; set; }
    }
}
