namespace SynoTro.Ai.Gt.Core;

/// <summary>
/// Native work checks before each step that its caller still wants it; a stale caller counts as
/// cancelled.
/// </summary>
public static class NativeExecution
{
    public static void RequireCurrent(Func<bool> current, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!current()) throw new OperationCanceledException("not_current", cancellation);
    }
}

public static class NativeEffect
{
    /// <summary>
    /// The effect runs only if the caller is still current after the query, so a query that blocked
    /// long enough for the caller to move on never acts.
    /// </summary>
    public static void QueryThenEffect<T>(Func<T> query, Action<T> effect, Func<bool> current, CancellationToken cancellation)
    {
        var target = query();
        NativeExecution.RequireCurrent(current, cancellation);
        effect(target);
    }
}
