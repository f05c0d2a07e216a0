/*
 * Holds the counters that limit how many HTTP requests run at once. HttpClient's scene-update
 * handler sends queued requests only while CurrentThreadCount is below MaxThreadCount. It adds one
 * for each request it sends and subtracts one for each finished request it removes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zentanex.Unity.Communication.Client.Internals
{
    /// <summary>
    /// 线程管理器
    /// </summary>
    internal static class ThreadManager
    {
        static ThreadManager()
        {
            // HttpClient checks this value of 20, while HttpClient.MaxThreadCount (30) only sizes
            // its connection pool.
            MaxThreadCount = 20;
            CurrentThreadCount = 0;
        }

        private static Queue<Action> waitForWWWQueue = new Queue<Action>();

        /// <summary>
        /// 最大线程数量,Http 连接时最大的线程数量，也就是同时能够处理的Http连接
        /// </summary>
        private static int maxThreadCount;
        /// <summary>
        /// 当前的线程数量，在进行WWW通讯时就是Http连接数量
        /// </summary>
        private static int currentThreadCount;

        public static int MaxThreadCount { get { return maxThreadCount; } set { maxThreadCount = value; } }
        public static int CurrentThreadCount { get { return currentThreadCount; } set { currentThreadCount = value; } }
    
        private static void BeginGetWWW(Action callback)
        {
            waitForWWWQueue.Enqueue(callback);
        }

        public static void WaitThread()
        {
            new ManualResetEvent(true);
        }

    }
}
