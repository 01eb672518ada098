namespace PacketScheduling
{
    /// <summary>
    /// A native socket address layout.
    /// </summary>
    public interface IEndpointAddress
    {
    }
}
