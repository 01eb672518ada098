namespace Seldevel.Controller
{
    public interface ICollector
    {
        AlertLogs.Category TargetHost { get; }
    }
}
