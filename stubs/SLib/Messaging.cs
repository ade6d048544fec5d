// Stand-in for the message broker client (SLib.TDMessage.Core and JalneNia.MessageClasses):
// no broker is reachable here, so InitMessenger refuses and the service runs with messaging off.
using System;

namespace SLib.TDMessage.Core
{
    public enum MessageSerializerEnum { Json }

    public class TdMessage
    {
        public string Name { get; set; }
    }
}

namespace JalneNia.MessageClasses.Standard
{
    using SLib.TDMessage.Core;

    public class JalneNiaMessageClientHelper
    {
        public static JalneNiaMessageClientHelper Instance { get; } = new JalneNiaMessageClientHelper();

        public void InitMessenger(string provider, string brokerName, string host, int port, string user, string password, MessageSerializerEnum serializer)
        {
            throw new NotSupportedException("No message broker in this build");
        }

        public void BroadcastMessage(object sender, string name, TdMessage message)
        {
            throw new NotSupportedException("No message broker in this build");
        }
    }
}
