using Foundation;
using Framework;

namespace ScriptEngineComponent
{
    /// <summary>
    /// A script function held by native code. Its calls go through the host that runs the script,
    /// which runs script work one at a time.
    /// </summary>
    public class JsFunction : IJSFunction
    {
        public JavaScriptValue NativePtr { get; private set; }

        internal ConsoleHost Host { get; set; }

        public JsFunction(JavaScriptValue function)
        {
            NativePtr = function;
            NativePtr.AddRef();
        }

        public void Release()
        {
            NativePtr.Release();
        }

        public object[] doExecuteClosure(object[] args, bool b)
        {
            return Host.ExecuteClosure(this, args, b);
        }
    }
}
