namespace A
{
    /// <summary>
    /// A maker of HTTP clients.
    /// </summary>
    public abstract class HttpClientFactoryBase
    {
    }
}
