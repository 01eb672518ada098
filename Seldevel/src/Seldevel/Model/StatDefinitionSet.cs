namespace Seldevel.Model
{
    /// <summary>
    /// A server's host statistics.
    /// </summary>
    public class StatDefinitionSet
    {
        public StatDefinitionSet(string[] definitions)
        {
            this.Definitions = definitions;
        }

        public string[] Definitions { get; }
    }
}
