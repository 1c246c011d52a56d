/*
 * Declares a stateless class whose only member is an empty parameterless constructor.
 */
using Mitaro3Toolkit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace One
{
    public class WebsocketMessageHandler
    {
        public WebsocketMessageHandler()
        {
        }
    }
}
