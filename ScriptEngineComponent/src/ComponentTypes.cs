using System;
using Foundation;

namespace ScriptEngineComponent
{
    public delegate object NotifyApi(int id, object[] args);

    public delegate object GetProperty(IJsConvertible thisObject, string propertyName);

    public delegate void SetProperty(IJsConvertible thisObject, string propertyName, object value);

    public delegate object InvokeMethod(IJsConvertible thisObject, string methodName, object[] args);

    public delegate void Finalize(IJsConvertible hostObject);

    public delegate void ProjectionEnqueueCallback(JavaScriptProjectionCallback jsCallback, JavaScriptProjectionCallbackContext jsContext, int engineId);

    /// <summary>
    /// A host object that scripts see through a wrapper object.
    /// </summary>
    public interface IJsConvertible
    {
    }

    /// <summary>
    /// A host object that wants to finish its set-up once its script wrapper exists.
    /// </summary>
    public interface IWidget : IJsConvertible
    {
        Action PostCreation { get; }
    }

    /// <summary>
    /// Outcome of running a script: its completion value as text, or an error message and stack.
    /// </summary>
    public class ScriptResult
    {
        public bool Success { get; private set; }
        public string Result { get; private set; }
        public string Stack { get; private set; }

        public ScriptResult(string error) : this(false, error, null)
        {
        }

        public ScriptResult(bool success, string text, string stack)
        {
            Success = success;
            Result = text;
            Stack = stack;
        }
    }

    /// <summary>
    /// An error to raise in the script; it becomes an Error object with code and name.
    /// </summary>
    public class LordevelExceptionInfo
    {
        public int Code { get; private set; }
        public string Name { get; private set; }
        public string Message { get; private set; }

        public LordevelExceptionInfo(string message) : this(0, "Error", message)
        {
        }

        public LordevelExceptionInfo(int code, string name, string message)
        {
            Code = code;
            Name = name;
            Message = message;
        }
    }
}
