// Stand-in of the engine add-on for async/await: Awaiters hands out the
// engine's yield instructions, and the GetAwaiter extensions let code await them and the engine's
// AsyncOperation. The wait runs as a coroutine on the player loop (on a hidden runner object), and
// the code after the await goes on there, on the player loop's thread.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Awaiters
{
    public static WaitForUpdate NextFrame
    {
        get { return new WaitForUpdate(); }
    }

    public static WaitForEndOfFrame EndOfFrame
    {
        get { return new WaitForEndOfFrame(); }
    }

    public static WaitForSeconds Seconds(float seconds)
    {
        return new WaitForSeconds(seconds);
    }

    public static WaitForSecondsRealtime SecondsRealtime(float seconds)
    {
        return new WaitForSecondsRealtime(seconds);
    }

    public static WaitUntil Until(Func<bool> predicate)
    {
        return new WaitUntil(predicate);
    }
}

/// <summary>
/// Waits until the next frame's update.
/// </summary>
public class WaitForUpdate : CustomYieldInstruction
{
    public override bool keepWaiting
    {
        get { return false; }
    }
}

public static class IEnumeratorAwaitExtensions
{
    public static SimpleCoroutineAwaiter<WaitForUpdate> GetAwaiter(this WaitForUpdate instruction)
    {
        return WaitOnPlayerLoop(instruction);
    }

    public static SimpleCoroutineAwaiter<WaitForEndOfFrame> GetAwaiter(this WaitForEndOfFrame instruction)
    {
        return WaitOnPlayerLoop(instruction);
    }

    public static SimpleCoroutineAwaiter<WaitForSeconds> GetAwaiter(this WaitForSeconds instruction)
    {
        return WaitOnPlayerLoop(instruction);
    }

    public static SimpleCoroutineAwaiter<WaitForSecondsRealtime> GetAwaiter(this WaitForSecondsRealtime instruction)
    {
        return WaitOnPlayerLoop(instruction);
    }

    public static SimpleCoroutineAwaiter<WaitUntil> GetAwaiter(this WaitUntil instruction)
    {
        return WaitOnPlayerLoop(instruction);
    }

    public static SimpleCoroutineAwaiter<AsyncOperation> GetAwaiter(this AsyncOperation operation)
    {
        var awaiter = new SimpleCoroutineAwaiter<AsyncOperation>();
        AsyncCoroutineRunner.RunOnPlayerLoop(() => operation.completed += done => awaiter.Complete(done, null));
        return awaiter;
    }

    static SimpleCoroutineAwaiter<T> WaitOnPlayerLoop<T>(T instruction)
    {
        var awaiter = new SimpleCoroutineAwaiter<T>();
        AsyncCoroutineRunner.RunOnPlayerLoop(() => AsyncCoroutineRunner.Instance.StartCoroutine(Wait(instruction, awaiter)));
        return awaiter;
    }

    static IEnumerator Wait<T>(T instruction, SimpleCoroutineAwaiter<T> awaiter)
    {
        if (instruction is WaitForUpdate)
        {
            var frame = Time.frameCount;
            while (Time.frameCount == frame)
            {
                yield return null;
            }
        }
        else
        {
            yield return instruction;
        }
        awaiter.Complete(instruction, null);
    }

    // A coroutine that yields values (a menu that yields its choice when it closes): it steps once
    // a frame on the player loop, and the await gives the last value it yielded.
    public static SimpleCoroutineAwaiter<T> GetAwaiter<T>(this System.Collections.Generic.IEnumerator<T> coroutine)
    {
        var awaiter = new SimpleCoroutineAwaiter<T>();
        AsyncCoroutineRunner.RunOnPlayerLoop(() => AsyncCoroutineRunner.Instance.StartCoroutine(Step(coroutine, awaiter)));
        return awaiter;
    }

    static IEnumerator Step<T>(System.Collections.Generic.IEnumerator<T> coroutine, SimpleCoroutineAwaiter<T> awaiter)
    {
        var last = default(T);
        while (true)
        {
            try
            {
                if (!coroutine.MoveNext())
                {
                    break;
                }
                last = coroutine.Current;
            }
            catch (Exception e)
            {
                awaiter.Complete(default(T), e);
                yield break;
            }
            yield return null;
        }
        awaiter.Complete(last, null);
    }
}

public class SimpleCoroutineAwaiter<T> : INotifyCompletion
{
    bool _isDone;
    Exception _exception;
    Action _continuation;
    T _result;

    public bool IsCompleted
    {
        get { return _isDone; }
    }

    public T GetResult()
    {
        if (_exception != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_exception).Throw();
        }
        return _result;
    }

    public void Complete(T result, Exception e)
    {
        if (_isDone)
        {
            return;
        }
        _isDone = true;
        _exception = e;
        _result = result;

        var continuation = _continuation;
        _continuation = null;
        continuation?.Invoke();
    }

    void INotifyCompletion.OnCompleted(Action continuation)
    {
        if (_isDone)
        {
            continuation();
            return;
        }
        _continuation = continuation;
    }
}
