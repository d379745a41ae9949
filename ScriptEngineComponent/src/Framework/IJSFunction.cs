namespace Framework
{
    /// <summary>
    /// A script function handed to native code. doExecuteClosure(args, false) calls it and waits for
    /// its results (script errors come back as exceptions); doExecuteClosure(args, true) queues the
    /// call and returns without waiting.
    /// </summary>
    public interface IJSFunction
    {
        object[] doExecuteClosure(object[] args, bool b);
    }
}
