/*
 * Plain data holder whose string fields all start empty rather than null.
 */
namespace FenroRo.Library
{
    public class MessageInfo
    {
        public string Body { get; set; } = "";
        public string RemoteAddress { get; set; } = "";
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ContactName { get; set; } = "";
        public string EndpointName { get; set; } = "";

        /// <summary>
        /// Joins every field into one labelled, semicolon-separated line, for example Body "hi"
        /// with the rest empty gives "Body: hi; RemoteAddress: ; Username: ; …".
        /// </summary>
        public override string ToString()
        {
            return $"Body: {Body}; RemoteAddress: {RemoteAddress}; Username: {Username}; DisplayName: {DisplayName}; ContactName: {ContactName}; EndpointName: {EndpointName}";
        }
    }
}
