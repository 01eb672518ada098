namespace Seldevel.Licensing
{
    public interface ILicense
    {
        LicenseStatusMode EffectiveMode { get; }

        /// <summary>
        /// The licence mode (as EffectiveMode).
        /// </summary>
        LicenseStatusMode c();

        bool IsFreeMode();

        /// <summary>
        /// Whether the licence is registered (paid or subscribed).
        /// </summary>
        bool h();

        /// <summary>
        /// Whether the licence is a trial.
        /// </summary>
        bool C();

        /// <summary>
        /// Whether updates are unlimited; when not, L() is the last date they are covered.
        /// </summary>
        bool t();

        System.DateTime L();
    }
}
