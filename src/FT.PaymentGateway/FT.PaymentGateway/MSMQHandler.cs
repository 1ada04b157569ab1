using System.IO;
using System.Messaging;

namespace MSMQHandler
{
    public class QueueWriter
    {
        public enum MessageFormat
        {
            ByteArray
        }

        private readonly string queuePath;
        private readonly string label;

        // The body is the whole buffer: the request id that the page writes at byte 72 runs past the length it names.
        public QueueWriter(string queuePath, MessageFormat format, string label, int length)
        {
            this.queuePath = queuePath;
            this.label = label;
        }

        public void WriteQueue(byte[] message)
        {
            using (MessageQueue queue = new MessageQueue(queuePath))
            using (Message queueMessage = new Message())
            {
                queueMessage.BodyStream = new MemoryStream(message);
                queueMessage.Label = label;
                queue.Send(queueMessage);
            }
        }
    }
}
