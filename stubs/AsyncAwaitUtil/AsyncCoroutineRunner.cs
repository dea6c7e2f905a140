// Stand-in of the engine add-on for async/await: the hidden object that
// runs the awaited waits as coroutines, and runs, in its Update, the work that other threads post
// to the player loop (SyncContextUtil).
using System;
using System.Collections.Concurrent;
using UnityEngine;

public class AsyncCoroutineRunner : MonoBehaviour
{
    static AsyncCoroutineRunner _instance;
    static readonly ConcurrentQueue<Action> _posted = new ConcurrentQueue<Action>();

    /// <summary>
    /// Made on first use, which has to be on the player loop's thread.
    /// </summary>
    public static AsyncCoroutineRunner Instance
    {
        get
        {
            EnsureCreated();
            return _instance;
        }
    }

    internal static void EnsureCreated()
    {
        if (_instance != null)
        {
            return;
        }
        var runner = new GameObject("AsyncCoroutineRunner");
        runner.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(runner);
        _instance = runner.AddComponent<AsyncCoroutineRunner>();
    }

    internal static bool OnPlayerLoopThread
    {
        get { return _instance != null && PlayerLoop.OnLoopThread; }
    }

    /// <summary>
    /// Runs the action at once on the player loop's thread; from another thread, in the next update.
    /// </summary>
    internal static void RunOnPlayerLoop(Action action)
    {
        EnsureCreated();
        if (OnPlayerLoopThread)
        {
            action();
            return;
        }
        _posted.Enqueue(action);
    }

    internal static void Post(Action action)
    {
        _posted.Enqueue(action);
    }

    void Update()
    {
        Action action;
        while (_posted.TryDequeue(out action))
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
