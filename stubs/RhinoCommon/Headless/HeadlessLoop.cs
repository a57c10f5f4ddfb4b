// Stands in for the message loop of the Eto platform that Rhino supplies: posted actions, UI
// timers and Rhino's Idle event, all on the thread that runs it.
using Eto.Forms;

namespace Rhino.UI.Headless;

public static class HeadlessLoop
{
    private static readonly object Gate = new();
    private static readonly Queue<Action> s_actions = new();
    private static readonly Dictionary<UITimer, DateTime> s_timers = new();
    private static Thread s_thread;
    private static bool s_quit;

    /// <summary>Runs until Quit: actions first, then due timers, else Idle, then waits.</summary>
    public static void Run()
    {
        s_thread = Thread.CurrentThread;
        s_quit = false;
        while (!s_quit)
        {
            if (RunPending())
            {
                continue;
            }
            if (RhinoApp.RaiseIdle())
            {
                continue;
            }
            lock (Gate)
            {
                var next = s_timers.Count == 0 ? DateTime.UtcNow.AddMilliseconds(200) : s_timers.Values.Min();
                var wait = next - DateTime.UtcNow;
                if (s_actions.Count == 0 && !s_quit && wait > TimeSpan.Zero)
                {
                    Monitor.Wait(Gate, wait);
                }
            }
        }
    }

    public static void Quit()
    {
        lock (Gate)
        {
            s_quit = true;
            Monitor.PulseAll(Gate);
        }
    }

    /// <summary>Runs the posted actions and the due timers once; true when anything ran.</summary>
    public static bool RunPending()
    {
        var ran = false;
        while (true)
        {
            Action action;
            lock (Gate)
            {
                if (!s_actions.TryDequeue(out action))
                {
                    break;
                }
            }
            action();
            ran = true;
        }
        UITimer[] due;
        lock (Gate)
        {
            due = s_timers.Where(t => t.Value <= DateTime.UtcNow).Select(t => t.Key).ToArray();
        }
        foreach (var timer in due)
        {
            lock (Gate)
            {
                if (!s_timers.ContainsKey(timer))
                {
                    continue;
                }
                s_timers[timer] = DateTime.UtcNow.AddSeconds(timer.Interval);
            }
            HeadlessPlatform.Raise(timer, "OnElapsed");
            ran = true;
        }
        return ran;
    }

    public static void Post(Action action)
    {
        lock (Gate)
        {
            s_actions.Enqueue(action);
            Monitor.PulseAll(Gate);
        }
    }

    /// <summary>Runs the action on the loop's thread and waits for it; what it throws is thrown here.</summary>
    public static void Send(Action action)
    {
        if (s_thread == null || s_thread == Thread.CurrentThread)
        {
            action();
            return;
        }
        using var done = new ManualResetEventSlim();
        Exception failure = null;
        Post(() =>
        {
            try
            {
                action();
            }
            catch (Exception x)
            {
                failure = x;
            }
            done.Set();
        });
        done.Wait();
        if (failure != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
        }
    }

    internal static void StartTimer(UITimer timer)
    {
        lock (Gate)
        {
            s_timers[timer] = DateTime.UtcNow.AddSeconds(timer.Interval);
            Monitor.PulseAll(Gate);
        }
    }

    internal static void StopTimer(UITimer timer)
    {
        lock (Gate)
        {
            s_timers.Remove(timer);
        }
    }
}
