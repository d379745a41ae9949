// Stand-in for the Foundation hosting API of the native JavaScript engine (runtimes, contexts,
// values, native functions and the Js* calls) that 004 ScriptEngine hosts scripts through. Only the
// members ScriptEngine.cs and EngineUtils call; each hands on to the Jint package. One Jint engine
// per context; the current context is per thread, as in the native engine.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace Foundation
{
    public enum JavaScriptErrorCode
    {
        NoError = 0,
        InvalidArgument = 0x10001,
        NoCurrentContext = 0x10003,
        ScriptException = 0x30001,
    }

    public enum JavaScriptValueType
    {
        Undefined = 0,
        Null = 1,
        Number = 2,
        String = 3,
        Boolean = 4,
        Object = 5,
        Function = 6,
        Error = 7,
        Array = 8,
    }

    [Flags]
    public enum JavaScriptRuntimeAttributes
    {
        None = 0,
    }

    public delegate JavaScriptValue JavaScriptNativeFunction(JavaScriptValue callee, [MarshalAs(UnmanagedType.U1)] bool isConstructCall, JavaScriptValue[] arguments, ushort argumentCount, IntPtr callbackData);

    public delegate void JavaScriptObjectFinalizeCallback(IntPtr data);

    public delegate void JavaScriptPromiseContinuationCallback(JavaScriptValue task, IntPtr callbackState);

    public struct JavaScriptProjectionCallbackContext
    {
        private readonly IntPtr reference;
    }

    public delegate void JavaScriptProjectionCallback(JavaScriptProjectionCallbackContext jsContext);

    public delegate void JavaScriptProjectionEnqueueCallback(JavaScriptProjectionCallback jsCallback, JavaScriptProjectionCallbackContext jsContext, IntPtr callbackState);

    public struct JavaScriptSourceContext
    {
        private readonly IntPtr context;

        private JavaScriptSourceContext(IntPtr context)
        {
            this.context = context;
        }

        public static JavaScriptSourceContext FromIntPtr(IntPtr cookie)
        {
            return new JavaScriptSourceContext(cookie);
        }

        public static JavaScriptSourceContext operator ++(JavaScriptSourceContext context)
        {
            return new JavaScriptSourceContext(context.context + 1);
        }
    }

    public struct JavaScriptPropertyId
    {
        internal readonly string Name;

        private JavaScriptPropertyId(string name)
        {
            Name = name;
        }

        public static JavaScriptPropertyId FromString(string name)
        {
            return new JavaScriptPropertyId(name);
        }
    }

    /// <summary>A runtime holds the contexts created from it; disposing it disposes them.</summary>
    internal sealed class RuntimeData
    {
        internal readonly List<ContextData> Contexts = new List<ContextData>();
        internal bool Disposed;
    }

    internal sealed class ContextData
    {
        internal Engine Engine;
        internal JsValue PendingException;
        internal bool Released;
        internal JsValue NativeFunctionWrapper;
        internal JsValue DefinePropertyFunction;
        internal JsValue GetOwnPropertyNamesFunction;

        internal ContextData()
        {
            Engine = new Engine(options => options.CatchClrExceptions());
            // A host function gets (isConstructCall, this, ...arguments), as native functions do.
            NativeFunctionWrapper = Engine.Evaluate("(function (nf) { return function () { return nf(new.target !== undefined, this, ...arguments); }; })");
            DefinePropertyFunction = Engine.Evaluate("Object.defineProperty");
            GetOwnPropertyNamesFunction = Engine.Evaluate("Object.getOwnPropertyNames");
            ObjectInstance debug = new JsObject(Engine);
            debug.Set("writeln", new ClrFunction(Engine, "writeln", (thisObj, args) =>
            {
                Console.Out.WriteLine(args.Length > 0 ? TypeConverter.ToString(args[0]) : string.Empty);
                return JsValue.Undefined;
            }));
            Engine.SetValue("Debug", debug);
        }
    }

    public struct JavaScriptRuntime
    {
        internal RuntimeData Data;

        public bool IsValid
        {
            get { return Data != null && !Data.Disposed; }
        }

        /// <summary>
        /// Gives the managed heap size of the whole process from GC.GetTotalMemory, not the memory
        /// of this runtime's scripts as the native engine reports it.
        /// </summary>
        public long MemoryUsage
        {
            get { return GC.GetTotalMemory(false); }
        }

        public JavaScriptContext CreateContext()
        {
            ContextData context = new ContextData();
            Data.Contexts.Add(context);
            return new JavaScriptContext(context);
        }

        /// <summary>
        /// Runs the .NET garbage collector and waits for finalizers, not a collection of this
        /// runtime's script heap as in the native engine.
        /// </summary>
        public void CollectGarbage()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    public struct JavaScriptContext
    {
        [ThreadStatic]
        internal static ContextData current;

        internal readonly ContextData Data;

        internal JavaScriptContext(ContextData data)
        {
            Data = data;
        }

        public bool IsValid
        {
            get { return Data != null && !Data.Released; }
        }

        /// <summary>
        /// Disposes the context's Jint engine at once and marks it invalid; in the native API
        /// Release only drops one reference, and the context is freed once none remain.
        /// </summary>
        public void Release()
        {
            if (Data != null)
            {
                Data.Released = true;
                Data.Engine.Dispose();
            }
        }

        internal static ContextData Current
        {
            get
            {
                if (current == null || current.Released)
                {
                    throw new InvalidOperationException("No current context.");
                }
                return current;
            }
        }

        public static bool HasException
        {
            get { return current != null && current.PendingException != null; }
        }

        public static JavaScriptValue GetAndClearException()
        {
            JavaScriptValue exception = new JavaScriptValue(Current.PendingException);
            current.PendingException = null;
            return exception;
        }

        public static void SetException(JavaScriptValue exception)
        {
            Current.PendingException = exception.Value;
        }

        /// <summary>Makes a context current until disposed, then restores the previous one.</summary>
        public sealed class Scope : IDisposable
        {
            private readonly ContextData previous;

            public Scope(JavaScriptContext context)
            {
                previous = current;
                current = context.Data;
            }

            public void Dispose()
            {
                current = previous;
            }
        }
    }

    /// <summary>An object created for a host object; it carries the host's data pointer.</summary>
    internal sealed class ExternalObject : ObjectInstance
    {
        internal readonly IntPtr Data;

        internal ExternalObject(Engine engine, IntPtr data) : base(engine)
        {
            Data = data;
            Prototype = engine.Intrinsics.Object.PrototypeObject;
        }
    }

    public struct JavaScriptValue : IEquatable<JavaScriptValue>
    {
        internal readonly JsValue Value;

        internal JavaScriptValue(JsValue value)
        {
            Value = value;
        }

        public static JavaScriptValue Invalid
        {
            get { return new JavaScriptValue(null); }
        }

        public static JavaScriptValue Null
        {
            get { return new JavaScriptValue(JsValue.Null); }
        }

        public static JavaScriptValue GlobalObject
        {
            get { return new JavaScriptValue(JavaScriptContext.Current.Engine.Global); }
        }

        public bool IsValid
        {
            get { return Value != null; }
        }

        public JavaScriptValueType ValueType
        {
            get
            {
                if (Value.IsUndefined()) return JavaScriptValueType.Undefined;
                if (Value.IsNull()) return JavaScriptValueType.Null;
                if (Value.IsNumber()) return JavaScriptValueType.Number;
                if (Value.IsString()) return JavaScriptValueType.String;
                if (Value.IsBoolean()) return JavaScriptValueType.Boolean;
                if (Value is Jint.Native.Function.Function) return JavaScriptValueType.Function;
                if (Value is JsError) return JavaScriptValueType.Error;
                if (Value.IsArray()) return JavaScriptValueType.Array;
                return JavaScriptValueType.Object;
            }
        }

        public bool HasExternalData
        {
            get { return Value is ExternalObject; }
        }

        public IntPtr ExternalData
        {
            get { return Value is ExternalObject external ? external.Data : IntPtr.Zero; }
        }

        public JavaScriptValue Prototype
        {
            get { return new JavaScriptValue(((ObjectInstance)Value).Prototype); }
            set { ((ObjectInstance)Value).Prototype = (ObjectInstance)value.Value; }
        }

        public static JavaScriptValue FromBoolean(bool value)
        {
            return new JavaScriptValue(value ? JsBoolean.True : JsBoolean.False);
        }

        public static JavaScriptValue FromInt32(int value)
        {
            return new JavaScriptValue(JsNumber.Create(value));
        }

        public static JavaScriptValue FromDouble(double value)
        {
            return new JavaScriptValue(JsNumber.Create(value));
        }

        public static JavaScriptValue FromString(string value)
        {
            return new JavaScriptValue(new JsString(value));
        }

        public static JavaScriptValue CreateObject()
        {
            return new JavaScriptValue(new JsObject(JavaScriptContext.Current.Engine));
        }

        public static JavaScriptValue CreateArray(uint length)
        {
            return new JavaScriptValue(new JsArray(JavaScriptContext.Current.Engine, length, length));
        }

        public static JavaScriptValue CreateError(JavaScriptValue message)
        {
            Engine engine = JavaScriptContext.Current.Engine;
            return new JavaScriptValue(engine.Construct(engine.Intrinsics.Error, new[] { message.Value }));
        }

        /// <summary>Jint tells of no collected objects, so finalizeCallback is never called.</summary>
        public static JavaScriptValue CreateExternalObject(IntPtr data, JavaScriptObjectFinalizeCallback finalizeCallback)
        {
            return new JavaScriptValue(new ExternalObject(JavaScriptContext.Current.Engine, data));
        }

        /// <summary>
        /// The host function sees arguments[0] as `this` and the call's arguments after it. An
        /// exception set during the call is thrown into the script when the host function returns.
        /// </summary>
        public static JavaScriptValue CreateFunction(JavaScriptNativeFunction function, IntPtr callbackData)
        {
            ContextData context = JavaScriptContext.Current;
            JsValue[] callee = new JsValue[1];
            ClrFunction native = new ClrFunction(context.Engine, string.Empty, (thisObj, args) =>
            {
                bool isConstructCall = TypeConverter.ToBoolean(args[0]);
                JavaScriptValue[] arguments = new JavaScriptValue[args.Length - 1];
                for (int i = 1; i < args.Length; i++)
                {
                    arguments[i - 1] = new JavaScriptValue(args[i]);
                }
                JavaScriptValue result = function(new JavaScriptValue(callee[0]), isConstructCall, arguments, (ushort)arguments.Length, callbackData);
                if (context.PendingException != null)
                {
                    JsValue exception = context.PendingException;
                    context.PendingException = null;
                    throw new JavaScriptException(exception);
                }
                return result.Value ?? JsValue.Undefined;
            });
            callee[0] = context.Engine.Call(context.NativeFunctionWrapper, JsValue.Undefined, new JsValue[] { native });
            return new JavaScriptValue(callee[0]);
        }

        /// <summary>
        /// Returns a fixed count of 1 and counts nothing; the native call adds a reference that
        /// keeps the value from being collected and returns the new count.
        /// </summary>
        public uint AddRef()
        {
            return 1;
        }

        /// <summary>
        /// Returns a fixed 0 and frees nothing, unlike the native call, which drops one reference
        /// and returns the count left.
        /// </summary>
        public uint Release()
        {
            return 0;
        }

        public JavaScriptValue GetProperty(JavaScriptPropertyId id)
        {
            return new JavaScriptValue(Value.Get(id.Name));
        }

        /// <summary>
        /// useStrictRules is ignored, so a failed set is not reported; under strict rules the
        /// native engine raises a script error for it.
        /// </summary>
        public void SetProperty(JavaScriptPropertyId id, JavaScriptValue value, bool useStrictRules)
        {
            ((ObjectInstance)Value).Set(id.Name, value.Value, Value);
        }

        public bool HasProperty(JavaScriptPropertyId id)
        {
            return ((ObjectInstance)Value).HasProperty(id.Name);
        }

        /// <summary>
        /// useStrictRules is ignored here; with strict rules the native engine raises an error when
        /// the property cannot be deleted instead of returning false.
        /// </summary>
        public JavaScriptValue DeleteProperty(JavaScriptPropertyId id, bool useStrictRules)
        {
            return FromBoolean(((ObjectInstance)Value).Delete(id.Name));
        }

        /// <summary>
        /// Always returns true, where the native call returns whether the property was defined.
        /// </summary>
        public bool DefineProperty(JavaScriptPropertyId id, JavaScriptValue propertyDescriptor)
        {
            ContextData context = JavaScriptContext.Current;
            context.Engine.Call(context.DefinePropertyFunction, JsValue.Undefined, new[] { Value, new JsString(id.Name), propertyDescriptor.Value });
            return true;
        }

        public JavaScriptValue GetOwnPropertyNames()
        {
            ContextData context = JavaScriptContext.Current;
            return new JavaScriptValue(context.Engine.Call(context.GetOwnPropertyNamesFunction, JsValue.Undefined, new[] { Value }));
        }

        public JavaScriptValue GetIndexedProperty(JavaScriptValue index)
        {
            return new JavaScriptValue(Value.Get(index.Value));
        }

        public void SetIndexedProperty(JavaScriptValue index, JavaScriptValue value)
        {
            ((ObjectInstance)Value).Set(index.Value, value.Value, Value);
        }

        public double ToDouble()
        {
            return TypeConverter.ToNumber(Value);
        }

        public bool ToBoolean()
        {
            return TypeConverter.ToBoolean(Value);
        }

        public JavaScriptValue ConvertToString()
        {
            return new JavaScriptValue(new JsString(TypeConverter.ToString(Value)));
        }

        /// <summary>arguments[0] is `this`.</summary>
        public JavaScriptValue CallFunction(params JavaScriptValue[] arguments)
        {
            JsValue[] args = new JsValue[Math.Max(arguments.Length - 1, 0)];
            for (int i = 1; i < arguments.Length; i++)
            {
                args[i - 1] = arguments[i].Value;
            }
            JsValue thisValue = arguments.Length > 0 ? arguments[0].Value : JsValue.Undefined;
            return new JavaScriptValue(JavaScriptContext.Current.Engine.Call(Value, thisValue, args));
        }

        public override string ToString()
        {
            return Value == null ? string.Empty : TypeConverter.ToString(Value);
        }

        public bool Equals(JavaScriptValue other)
        {
            return ReferenceEquals(Value, other.Value) || (Value != null && Value.Equals(other.Value));
        }

        public override bool Equals(object obj)
        {
            return obj is JavaScriptValue other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Value == null ? 0 : Value.GetHashCode();
        }
    }

    public static class Native
    {
        /// <summary>
        /// attributes and threadService are ignored, so none of the engine options or background
        /// thread service of the native call are applied.
        /// </summary>
        public static JavaScriptErrorCode JsCreateRuntime(JavaScriptRuntimeAttributes attributes, object threadService, out JavaScriptRuntime runtime)
        {
            runtime = new JavaScriptRuntime { Data = new RuntimeData() };
            return JavaScriptErrorCode.NoError;
        }

        public static JavaScriptErrorCode JsDisposeRuntime(JavaScriptRuntime runtime)
        {
            if (runtime.Data == null)
            {
                return JavaScriptErrorCode.InvalidArgument;
            }
            foreach (ContextData context in runtime.Data.Contexts)
            {
                new JavaScriptContext(context).Release();
            }
            runtime.Data.Disposed = true;
            return JavaScriptErrorCode.NoError;
        }

        public static JavaScriptErrorCode JsSetCurrentContext(JavaScriptContext context)
        {
            if (context.Data != null && context.Data.Released)
            {
                return JavaScriptErrorCode.InvalidArgument;
            }
            JavaScriptContext.current = context.Data;
            return JavaScriptErrorCode.NoError;
        }

        /// <summary>
        /// Jint runs promise jobs itself at the end of each evaluation, so no continuation is ever
        /// handed to the host.
        /// </summary>
        public static JavaScriptErrorCode JsSetPromiseContinuationCallback(JavaScriptPromiseContinuationCallback promiseContinuationCallback, IntPtr callbackState)
        {
            return JavaScriptErrorCode.NoError;
        }

        /// <summary>There is no platform namespace to project on this machine.</summary>
        public static JavaScriptErrorCode JsSetProjectionEnqueueCallback(JavaScriptProjectionEnqueueCallback projectionEnqueueCallback, IntPtr context)
        {
            return JavaScriptErrorCode.NoError;
        }

        /// <summary>
        /// Does nothing yet returns NoError, so scripts see no projected namespace, whereas the
        /// native call makes the named namespace reachable from script.
        /// </summary>
        public static JavaScriptErrorCode JsProjectWinRTNamespace(string namespaceName)
        {
            return JavaScriptErrorCode.NoError;
        }

        /// <summary>
        /// Does nothing and returns NoError; the native call starts script debugging in the current
        /// context.
        /// </summary>
        public static JavaScriptErrorCode JsStartDebugging()
        {
            return JavaScriptErrorCode.NoError;
        }

        /// <summary>
        /// Every error code becomes an InvalidOperationException and a script error stays pending
        /// in the context; the native hosting wrapper throws a distinct exception type per error
        /// group and takes the script error out with JsGetAndClearException.
        /// </summary>
        public static void ThrowIfError(JavaScriptErrorCode error)
        {
            if (error != JavaScriptErrorCode.NoError)
            {
                throw new InvalidOperationException("JavaScript engine error: " + error);
            }
        }

        /// <summary>
        /// On a script or syntax error the error value becomes the context's pending exception.
        /// </summary>
        public static JavaScriptErrorCode JsRunScript(string script, JavaScriptSourceContext sourceContext, string sourceUrl, out JavaScriptValue result)
        {
            result = JavaScriptValue.Invalid;
            ContextData context = JavaScriptContext.current;
            if (context == null || context.Released)
            {
                return JavaScriptErrorCode.NoCurrentContext;
            }
            try
            {
                result = new JavaScriptValue(context.Engine.Evaluate(script, sourceUrl));
                return JavaScriptErrorCode.NoError;
            }
            catch (Exception e)
            {
                context.PendingException = ErrorValue(context, e);
                return JavaScriptErrorCode.ScriptException;
            }
        }

        public static JavaScriptErrorCode JsGetAndClearException(out JavaScriptValue exception)
        {
            exception = JavaScriptValue.Invalid;
            ContextData context = JavaScriptContext.current;
            if (context == null || context.PendingException == null)
            {
                return JavaScriptErrorCode.InvalidArgument;
            }
            exception = JavaScriptContext.GetAndClearException();
            return JavaScriptErrorCode.NoError;
        }

        /// <summary>arguments[0] is `this`. A script error becomes the pending exception.</summary>
        public static JavaScriptErrorCode JsCallFunction(JavaScriptValue function, JavaScriptValue[] arguments, ushort argumentCount, out JavaScriptValue result)
        {
            result = JavaScriptValue.Invalid;
            ContextData context = JavaScriptContext.current;
            if (context == null || context.Released)
            {
                return JavaScriptErrorCode.NoCurrentContext;
            }
            try
            {
                result = function.CallFunction(arguments ?? new JavaScriptValue[0]);
                return JavaScriptErrorCode.NoError;
            }
            catch (Exception e)
            {
                context.PendingException = ErrorValue(context, e);
                return JavaScriptErrorCode.ScriptException;
            }
        }

        private static JsValue ErrorValue(ContextData context, Exception e)
        {
            if (e is JavaScriptException scriptException)
            {
                return scriptException.Error;
            }
            return JavaScriptValue.CreateError(JavaScriptValue.FromString(e.Message)).Value;
        }
    }
}
