namespace ZaldaLor.Synchronizer.Controllers
{
    /// <summary>
    /// A JSON answer that carries only a message.
    /// </summary>
    public class ResponseMessage<T>
    {
        public T Message { get; }

        public ResponseMessage(T message)
        {
            Message = message;
        }
    }
}
