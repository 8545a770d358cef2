// Stand-in for AMP's task and result types (ModuleShared): RunningTask, TaskState, ActionResult, EventArgs<T>.
namespace ModuleShared;

public enum TaskState
{
    Running,
    Completed,
    Success,
    CompletedWithErrors,
    Failed,
    Error
}

public class ActionResult
{
    public bool Status { get; init; }
    public string Reason { get; init; } = string.Empty;

    public static ActionResult Success => new() { Status = true };

    public static ActionResult FailureReason(string reason) => new() { Status = false, Reason = reason };
}

public class RunningTask(string name, string description = "")
{
    private readonly TaskCompletionSource finished = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string Name { get; } = name;
    public string Description { get; } = description;
    public TaskState State { get; private set; } = TaskState.Running;
    public string Reason { get; private set; } = string.Empty;
    public bool Status => State is not (TaskState.Failed or TaskState.Error or TaskState.CompletedWithErrors);
    public bool HideFromUI { get; set; } = true;
    public int ProgressPercent { get; set; }
    public string Speed { get; set; } = string.Empty;
    public bool CancelPending { get; set; }
    public Task WhenEnded() => finished.Task;

    public static RunningTask FailureReason(string reason)
    {
        var task = new RunningTask("Failed");
        task.End(TaskState.Failed, reason);
        return task;
    }

    public RunningTask RunAsync(Func<RunningTask, Task> work)
    {
        Task.Run(async () =>
        {
            try
            {
                await work(this);
                End(TaskState.Completed);
            }
            catch (Exception e)
            {
                End(TaskState.Failed, e.Message);
            }
        });
        return this;
    }

    public void End(TaskState state, string reason = "")
    {
        lock (finished)
        {
            if (finished.Task.IsCompleted) return;
            State = state;
            Reason = reason;
            finished.SetResult();
        }
    }
}

public static class EventArgs { }

public class EventArgs<T>(T value) : System.EventArgs
{
    public T Value { get; } = value;
}
