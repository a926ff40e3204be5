// Stand-in for Message Queuing, off Windows, where Mono's MessageQueue.GetPrivateQueuesByMachine()
// is not implemented. The private queues of this machine are the files of the folder that the
// environment variable DIAGNOSTICS_QUEUES names: one per queue, named after it, holding
// "transactional" for a transactional queue.
using System.IO;
using System.Linq;

namespace System.Messaging
{
    /// <summary>
    /// A private queue of this machine.
    /// </summary>
    public class MessageQueue
    {
        private MessageQueue(string file)
        {
            QueueName = @"private$\" + Path.GetFileName(file);
            Transactional = File.ReadAllText(file).Trim() == "transactional";
        }

        /// <summary>
        /// Gets the name as Message Queuing gives it, private$\ and the queue's name.
        /// </summary>
        public string QueueName { get; private set; }

        /// <summary>
        /// Gets whether the queue is transactional.
        /// </summary>
        public bool Transactional { get; private set; }

        /// <summary>
        /// Gets the private queues declared in the folder that DIAGNOSTICS_QUEUES names; only this
        /// machine has queues here, whatever the name given.
        /// </summary>
        public static MessageQueue[] GetPrivateQueuesByMachine(string machineName)
        {
            var folder = Environment.GetEnvironmentVariable("DIAGNOSTICS_QUEUES");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(file => new MessageQueue(file)).ToArray() : new MessageQueue[0];
        }
    }
}
