using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace Utilities
{
    public class ThreadSafeInvoker : MonoBehaviour
    {
        /// <summary>
        /// Static: one queue for all instances. The first instance to update runs everything, and
        /// with no instance nothing runs.
        /// </summary>
        private static readonly ConcurrentQueue<Action> _actions = new ConcurrentQueue<Action>();

        // Queues an action from any thread; it runs in the next Update, on the main thread.
        public static void ExecuteInMainThread(Action action)
        {
            _actions.Enqueue(action);
        }

        void Update()
        {
            // Actions queued while draining, even by an action, run in this same Update.
            while (_actions.TryDequeue(out Action action))
            {
                action();
            }
        }
    }
}
