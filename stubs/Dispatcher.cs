// Stand-in for UnityToolbag's Dispatcher, which is not on this machine: actions queued
// from any thread run on the main thread when the scene's Dispatcher has its Update.
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace UnityToolbag
{
    public class Dispatcher : MonoBehaviour
    {
        private static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

        public static void InvokeAsync(Action action)
        {
            queue.Enqueue(action);
        }

        private void Update()
        {
            while (queue.TryDequeue(out Action action))
            {
                action();
            }
        }
    }
}
