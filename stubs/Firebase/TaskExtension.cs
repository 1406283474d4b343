// Stand-in for Firebase.Extensions: the callers import the namespace but use nothing from it.
// This runs the continuation like ContinueWith, as there is no main thread to hand it to.
using System;
using System.Threading.Tasks;

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            return task.ContinueWith(continuation);
        }
    }
}
