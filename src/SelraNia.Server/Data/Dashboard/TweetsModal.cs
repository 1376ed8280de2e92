/*
 * Simple record holding an ID, a subject and a message.
 */
namespace SelraNia.Server.Data.Dashboard
{
    internal class Tweet
    {
        public long Id { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
    }
}
