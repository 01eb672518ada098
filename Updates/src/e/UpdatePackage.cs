namespace e
{
    /// <summary>
    /// A downloaded update: its version and the zipped app bundle.
    /// </summary>
    public class UpdatePackage
    {
        private readonly string version;
        private readonly byte[] bundle;

        public UpdatePackage(string version, byte[] bundle)
        {
            this.version = version;
            this.bundle = bundle;
        }

        public string GetVersion()
        {
            return this.version;
        }

        public byte[] GetBundle()
        {
            return this.bundle;
        }
    }
}
