/*
 * Declares a command contract where callbacks are registered per action name and Invoke runs one
 * against a context and device command; Job records describe reporting on a task's lifecycle.
 */
using static RallaVia.IBackend4;

namespace RallaVia;
public interface ICommand
{
    public delegate void Callback(IContext o, ApiV3MQTTDevCommand cmd);
    public delegate R Callback<R>(IContext o, ApiV3MQTTDevCommand cmd);
    public Task Invoke(IContext o, ApiV3MQTTDevCommand cmd);
    /// <summary>
    /// Overload for handlers that return a Task; the overload below takes synchronous handlers.
    /// </summary>
    public void Handle( string action, Callback<Task> cb );
    public void Handle( string action, Callback cb );
    public abstract record Job(ApiV3MQTTDevTask Cmd)
    {
        public abstract Task Cancel(IContext o, string reason);
        /// <summary>
        /// Accept takes an overall total and Update an amount to add, both unsigned.
        /// </summary>
        public abstract Task Accept(IContext o, ulong    total);
        public abstract Task Update(IContext o, ulong    add);
        public abstract Task Failed(IContext o, Exception ex);
        public abstract Task Failed(IContext o, OperationFailed ex);
    }
    public abstract record JobImpl(ApiV3MQTTDevTask Cmd) : Job(Cmd)
    {
        public abstract Task Report(IContext o);
        public abstract Task Report(IContext o, ApiV3EdgeDevTaskQuery req);
    }
}
