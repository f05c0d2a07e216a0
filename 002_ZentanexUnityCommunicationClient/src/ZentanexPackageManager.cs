/*
 * Splits the received socket byte stream into messages, each framed by a 2-byte length prefix.
 * Each pass reads the prefix from the buffered bytes. Once that many payload bytes are buffered,
 * it wraps them in a ZentanexMessage and removes them from the queue. It stops when too few bytes
 * remain.
 */
using System.Collections.Generic;
using Zentanex.Unity.Communication.Client.Contracts;
using System.IO;
namespace Zentanex.Unity.Communication.Client
{
    /// <summary>
    /// A package manager used to combine sockets bytes to memory stream
    /// </summary>
    public class ZentanexPackageManager : PackageManagerBase
    {
        /// <summary>
        /// Holds the length of a payload that is still incomplete, with 0 meaning a prefix is due.
        /// It survives between calls, so a payload split across receives can resume.
        /// </summary>
        private short lastPackageLength;
        protected override object[] ProcessQueueToPackage()
        {
            List<MessageBase> results = new List<MessageBase>();
            while (messageQueue.Count != 0)
            {
                var array = messageQueue.ToArray();
                using (MemoryStream currentStream = new MemoryStream(array))
                {
                    using (BinaryReader reader = new BinaryReader(currentStream))
                    {
                        //先读取包的长度
                        if (lastPackageLength == 0)
                        {
                            if (currentStream.Length < 2)
                                break;
                            else
                            {
                                lastPackageLength = reader.ReadInt16();
                                RemoveFromQueue(2);
                            }
                        }

                        // The ushort cast makes bytes FF FF, which ReadInt16 reads as -1, mean
                        // 65535.
                        int packageLength = (ushort)lastPackageLength;
                        if (currentStream.Length - currentStream.Position < packageLength)
                            break;
                        var resultBytes = new byte[packageLength];
                        reader.Read(resultBytes, 0, resultBytes.Length);
                        RemoveFromQueue(resultBytes.Length);
                        results.Add(new ZentanexMessage(resultBytes));
                        lastPackageLength = 0;
                    }
                }

            }
            return results.ToArray();
        }
    } 
}
