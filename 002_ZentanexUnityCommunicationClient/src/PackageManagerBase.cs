/*
 * Buffers incoming socket bytes in a queue and lets a subclass cut complete packages out of it.
 * Every AddToQueue call appends the bytes and at once runs ProcessQueueToPackage. That method
 * returns the packages it found and dequeues their bytes, while partial data stays queued for the
 * next call.
 */
namespace Zentanex.Unity.Communication.Client
{
    using System;
    using Zentanex.Unity.Communication.Client.Contracts;
    using System.Collections.Generic;

    public abstract class PackageManagerBase:IDisposable
    {
        protected Queue<byte> messageQueue = new Queue<byte>();

        public object[] AddToQueue(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                this.messageQueue.Enqueue(buffer[i]);
            }

            return ProcessQueueToPackage();

        }

        public object[] AddToQueue(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                this.messageQueue.Enqueue(buffer[i]);
            }

            return ProcessQueueToPackage();
        }

        /// <summary>
        /// Dequeue throws InvalidOperationException if count exceeds the number of queued bytes.
        /// </summary>
        public void RemoveFromQueue(int count)
        {
            for (int i = 0; i < count; i++)
            {
                messageQueue.Dequeue();
            }
        }

        public void Dispose()
        {
            messageQueue.Clear();
        }

        protected abstract object[] ProcessQueueToPackage();
    }
}
