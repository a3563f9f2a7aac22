namespace NortaRio.Messages
{
    /// <summary>
    /// A banner of the message hub.
    /// </summary>
    public interface IMessage
    {
    }
}
