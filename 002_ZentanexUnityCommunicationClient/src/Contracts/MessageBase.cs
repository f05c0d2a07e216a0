/*
 * Base for messages that carry a string-keyed property bag. The buffer constructor fills
 * Properties through the subclass's FillProperties, which runs before the subclass constructor
 * body, so it must not rely on state set there.
 */
namespace Zentanex.Unity.Communication.Client.Contracts
{
    using System.Collections.Generic;
    public abstract class MessageBase : IMessage
    {
        public Dictionary<string, object> Properties { get; set; }

        public MessageBase()
        {
            this.Properties = new Dictionary<string, object>();
        }

        public MessageBase(byte[] buffer)
        {
            this.Properties = new Dictionary<string, object>();
            this.FillProperties(buffer);
        }

        public abstract byte[] ToArray();

        protected abstract void FillProperties(byte[] buffer);

    }
}
