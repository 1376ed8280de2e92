namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// A message answer to the client: a value (usually whether the operation succeeded) and an optional text.
    /// </summary>
    public class ClientMessage<T>
    {
        public T Message { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// This is the parameterless form: Message stays default(T) and Text stays null.
        /// </summary>
        public ClientMessage()
        {
        }

        public ClientMessage(T message)
        {
            Message = message;
        }

        public ClientMessage(T message, string text)
        {
            Message = message;
            Text = text;
        }
    }
}
