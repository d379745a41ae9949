/*
 * Hosts one JavaScript runtime and context per engine and connects it to host code through events.
 * The constructor creates the runtime and context and installs three built-in functions. Host code
 * then calls RegisterApi and RegisterClass to place functions and constructors under dotted
 * namespaces that GetNamespace builds. Each native callback receives a small integer as callback
 * data and maps it back to a host API id, a class id or a member name before raising the matching
 * event. Host objects are wrapped as external JavaScript objects, recorded in a static map shared
 * by all engines, and given a per-class prototype built on first use; callers keep them alive or
 * let them go through AddRef and Release calls that must be paired. Most entry points first make
 * this engine's context current, because the native calls act on the thread's current context.
 */
using Foundation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ScriptEngineComponent
{
    /// <summary>
    /// Only CollectGarbage, GetFunctionWithName, ExecuteCallBack and ReleaseContext take a lock on
    /// the instance; the other members take no lock.
    /// </summary>
    public sealed class ScriptEngine
    {
        /// <summary>
        /// Holds its default until the constructor creates the runtime; ReleaseContext disposes it.
        /// </summary>
        private JavaScriptRuntime runtime;
        /// <summary>
        /// Made current at the start of most entry points, since the native API acts on the
        /// thread's current context.
        /// </summary>
        private JavaScriptContext context;
        /// <summary>
        /// Passed to each JsRunScript call. RunScript post-increments it, so every script run gets
        /// a distinct value, counting up by one from zero.
        /// </summary>
        private JavaScriptSourceContext currentSourceContext = JavaScriptSourceContext.FromIntPtr(IntPtr.Zero);
        /// <summary>
        /// Promise continuations handed over by the runtime. The callback installed in InitContext
        /// fills this queue and RunScript drains it.
        /// </summary>
        private Queue<JavaScriptValue> promiseCallbacks = new Queue<JavaScriptValue>();
        /// <summary>
        /// Maps a dotted namespace key such as "a.b" to the JavaScript object created for it.
        /// RegisterApi, RegisterClass and RegisterInternalApi calls that name the same namespace
        /// therefore attach their members to one object.
        /// </summary>
        private Dictionary<string, JavaScriptValue> type2function = new Dictionary<string, JavaScriptValue>();
        /// <summary>
        /// The native-function delegates are created once in the constructor and held in fields, so
        /// they stay reachable from managed code while the runtime holds pointers to them. Each is
        /// passed to CreateFunction with different callback data.
        /// </summary>
        private readonly JavaScriptNativeFunction onInternalApiNotificationFromChakraDelegate;
        private readonly JavaScriptNativeFunction onApiNotificationFromChakraDelegate;
        private readonly JavaScriptNativeFunction onClassNotificationFromChakraDelegate;
        private readonly JavaScriptNativeFunction onInternalClassAPINotificationFromChakraDelegate;
        private readonly JavaScriptNativeFunction onClassAPINotificationFromChakraDelegate;
        private readonly JavaScriptNativeFunction onSetPropertyNotificationFromChakraDelegate;
        private readonly JavaScriptNativeFunction onGetPropertyNotificationFromChakraDelegate;
        /// <summary>
        /// Static, so one delegate instance serves every engine and stays reachable. InitContext
        /// registers it with the engine id as state.
        /// </summary>
        private static readonly JavaScriptProjectionEnqueueCallback projectionEnqueueCallback = new JavaScriptProjectionEnqueueCallback(JavaScriptProjectionEnqueueCallbackFromChakra);
        /// <summary>
        /// Raised for calls to functions added by RegisterApi, with the registered id and the
        /// converted arguments.
        /// </summary>
        public event NotifyApi ApiNotification;
        /// <summary>
        /// Maps a class id to its full class name, such as "C" or "a.b.C". RegisterClass writes it;
        /// the constructor callback, LordevelType and ToString read it.
        /// </summary>
        private Dictionary<int, string> platformIdClassName = new Dictionary<int, string>();
        /// <summary>
        /// Raised when a registered class constructor runs. The type of the handler's result
        /// decides whether an external object is created.
        /// </summary>
        public event NotifyApi WidgetCreationApiNotification;
        /// <summary>
        /// RegisterClass fills the three per-class lists, and CreatePrototype reads them when it
        /// first builds the class prototype.
        /// </summary>
        private Dictionary<int, List<string>> jsClassPropertiesMap = new Dictionary<int, List<string>>();
        private Dictionary<int, List<string>> jsClassReadOnlyPropertiesMap = new Dictionary<int, List<string>>();
        private Dictionary<int, List<string>> jsClassMethodsMap = new Dictionary<int, List<string>>();
        /// <summary>
        /// Maps a class id to its prototype, built on first use by CreatePrototype. LordevelType,
        /// ToString and the setter also search it by value to find an object's class from its
        /// prototype.
        /// </summary>
        private Dictionary<int, JavaScriptValue> jsClassPrototypeMap = new Dictionary<int, JavaScriptValue>();
        /// <summary>
        /// The finalizer for every external object this engine creates; it is static, so it is
        /// shared by all engines and stays reachable.
        /// </summary>
        internal static readonly JavaScriptObjectFinalizeCallback finalizeDelegate = new JavaScriptObjectFinalizeCallback(onExternalCustomObjectFinalizeCallback);
        /// <summary>
        /// Static map from each host object to its JavaScript wrapper, shared by all engines.
        /// Entries are added when wrappers are created and removed by the finalizer callback.
        /// </summary>
        internal static Dictionary<IJsConvertible, JavaScriptValue> platformObjIdJsObjMap = new Dictionary<IJsConvertible, JavaScriptValue>();
        /// <summary>
        /// Raised by accessor getters; the host object and the property name are resolved from the
        /// this value and the callback data.
        /// </summary>
        public event GetProperty GetPropertyNotification;
        public event SetProperty SetPropertyNotification;
        /// <summary>
        /// Raised for the methods listed in RegisterClass; toString is handled internally instead.
        /// </summary>
        public event InvokeMethod InvokeMethodNotification;
        /// <summary>
        /// Static, so subscribers receive finalization of host objects from every engine.
        /// </summary>
        public static event Finalize FinalizeNotification;
        /// <summary>
        /// Static; receives projection work from every engine, together with the engine id that
        /// registered the callback.
        /// </summary>
        public static event ProjectionEnqueueCallback ProjectionNotification;
        /// <summary>
        /// Native projection callback. The state pointer is the engine id given in InitContext,
        /// turned back into an int so subscribers can tell engines apart.
        /// </summary>
        private static void JavaScriptProjectionEnqueueCallbackFromChakra(JavaScriptProjectionCallback jsCallback,
                                                   JavaScriptProjectionCallbackContext jsContext, IntPtr callbackState)
        {
            ProjectionNotification.Invoke(jsCallback, jsContext, callbackState.ToInt32());
        }

        /// <summary>
        /// Set from the constructor argument; InitContext passes it as the projection callback
        /// state.
        /// </summary>
        public int EngineID { get; set; }

        /// <summary>
        /// Static name table for accessors and class methods. Each distinct name gets one positive
        /// id, starting at 1 and shared by all engines and classes, and that id is the callback
        /// data of the name's native functions.
        /// </summary>
        private static Dictionary<IntPtr, string> id2PropertyName = new Dictionary<IntPtr, string>();
        /// <summary>
        /// Next free id for id2PropertyName; it advances only when a name is seen for the first
        /// time.
        /// </summary>
        private static int propertycounter = 1;
        /// <summary>
        /// Internal API handlers, keyed by the negative id used as their callback data.
        /// </summary>
        private Dictionary<int,internalFuncptr> allInternalApis = new Dictionary<int, internalFuncptr>();
        /// <summary>
        /// Static and pre-decremented before each use, so ids run -1, -2, -3 and keep falling
        /// across engines. If two engines each register all three built-ins, the second engine's
        /// get -4, -5 and -6.
        /// </summary>
        private static int internalApiUniqueId = 0;
        /// <summary>
        /// The order matters. The delegates are assigned first because RegisterInternalApis creates
        /// functions from them, and the context must exist before RegisterInternalApis, which
        /// returns early when the context is not valid.
        /// </summary>
        public ScriptEngine(int engineId) 
        {
            EngineID = engineId;
            onApiNotificationFromChakraDelegate = onApiNotificationFromChakra;
            onSetPropertyNotificationFromChakraDelegate = onSetPropertyNotificationFromChakra;
            onGetPropertyNotificationFromChakraDelegate = onGetPropertyNotificationFromChakra;
            onClassAPINotificationFromChakraDelegate = onClassAPINotificationFromChakra;
            onClassNotificationFromChakraDelegate = onClassNotificationFromChakra;
            onInternalApiNotificationFromChakraDelegate = onInternalApiNotificationFromChakra;
            onInternalClassAPINotificationFromChakraDelegate = onInternalClassAPINotificationFromChakra;
           
            // Creates the runtime while the field is not valid, then builds the context only if
            // creation left a valid runtime. The status text that InitContext returns is not used
            // here.
            if (!runtime.IsValid)
            {
                Native.JsCreateRuntime(JavaScriptRuntimeAttributes.None, null, out runtime);
            }
            if (runtime.IsValid)
            {
                InitContext(engineId);
            }
            RegisterInternalApis();
        }

        /// <summary>
        /// Signature of an internal API handler. It receives the full argument array, in which
        /// index 0 is the this value.
        /// </summary>
        public delegate JavaScriptValue internalFuncptr(JavaScriptValue[] args);

        /// <summary>
        /// Adds lordevel.type, lordevel.windows.projectWinRTNamespace and lordevel.jsMemoryUsage
        /// under namespace objects built by GetNamespace.
        /// </summary>
        private void RegisterInternalApis()
        {
            RegisterInternalApi("lordevel.type", LordevelType);
            RegisterInternalApi("lordevel.windows.projectWinRTNamespace", ProjectWinRTNamespace);
            RegisterInternalApi("lordevel.jsMemoryUsage", JsMemoryUsage);
        }

        /// <summary>
        /// Returns the runtime's memory usage as a JavaScript string, not a number; the arguments
        /// are not read.
        /// </summary>
        private JavaScriptValue JsMemoryUsage(JavaScriptValue[] arg)
        {
            return EngineUtils.ConvertToJsObject(runtime.MemoryUsage.ToString());
        }

        /// <summary>
        /// Splits the name the same way RegisterApi does. The callback data is a fresh negative id,
        /// and the handler is stored in allInternalApis rather than raised as an event.
        /// </summary>
        private void RegisterInternalApi(string apiStr, Func<JavaScriptValue[], JavaScriptValue> function)
        {
            if (!context.IsValid)
            {
                return;
            }
            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            string nameSpace = null;
            String apiName = apiStr;
            // Splits at the last dot, so "lordevel.windows.projectWinRTNamespace" gives namespace
            // "lordevel.windows" and name "projectWinRTNamespace". A name without a dot, or one
            // whose only dot is the first character, keeps a null namespace and lands on the
            // global object.
            if (apiStr.LastIndexOf('.') > 0)
            {
                nameSpace = apiStr.Remove(apiStr.LastIndexOf('.'));
                apiName = apiStr.Remove(0, apiStr.LastIndexOf('.') + 1);
            }
            JavaScriptValue obj = GetNamespace(nameSpace);
            JavaScriptPropertyId propId = JavaScriptPropertyId.FromString(apiName);
            // Because of the pre-decrement, the id stored in the function and the dictionary key
            // on the next line are the same value.
            JavaScriptValue fn = JavaScriptValue.CreateFunction(onInternalApiNotificationFromChakraDelegate, new IntPtr(--internalApiUniqueId));
            obj.SetProperty(propId, fn, false);
            allInternalApis[internalApiUniqueId] = new internalFuncptr(function);

        }

        /// <summary>
        /// Dispatches a call to an internal API by the negative id stored as callbackData.
        /// Construct calls such as `new lordevel.type()` return an invalid value and are not
        /// forwarded.
        /// </summary>
        private JavaScriptValue onInternalApiNotificationFromChakra(JavaScriptValue callee, [MarshalAs(UnmanagedType.U1)] bool isConstructCall, JavaScriptValue[] arguments, ushort argumentCount, IntPtr callbackData)
        {
            JavaScriptValue result = JavaScriptValue.Invalid; 
            if (isConstructCall)
            {
                return result;
            }
            int callbackDataInt = callbackData.ToInt32();
            // The arguments are passed through unchanged, so handlers see this at index 0 and
            // their first real argument at index 1.
            return allInternalApis[callbackDataInt].Invoke(arguments);
        }

        /// <summary>
        /// Implements lordevel.type(x) and reads arguments[1], because arguments[0] is the this
        /// value. With no argument it returns an empty string, and value types the switch does not
        /// list also give an empty string.
        /// </summary>
        private JavaScriptValue LordevelType(JavaScriptValue[] arguments)
        {
            string returnValue = string.Empty;
            if (arguments.Length < 2)
            {
                return EngineUtils.ConvertToJsObject(returnValue);
            }
            var arg = arguments[1];
            switch (arg.ValueType)
            {
                case JavaScriptValueType.Undefined:
                    returnValue = "undefined";
                    break;
                case JavaScriptValueType.Null:
                    returnValue = "null";
                    break;
                case JavaScriptValueType.Number:
                    returnValue = "number";
                    break;
                case JavaScriptValueType.String:
                    returnValue = "string";
                    break;
                case JavaScriptValueType.Boolean:
                    returnValue = "boolean";
                    break;
                case JavaScriptValueType.Function:
                    returnValue = "function";
                    break;
                case JavaScriptValueType.Error:
                    returnValue = "error";
                    break;
                case JavaScriptValueType.Array:
                    returnValue = "array";
                    break;
                case JavaScriptValueType.Object:
                    // An external object whose prototype is a registered class prototype reports
                    // its full class name, for example "a.b.C". Other external objects report
                    // "userdata", and plain objects report "object".
                    if (arg.HasExternalData)
                    {
                        if (jsClassPrototypeMap.ContainsValue(arg.Prototype))
                        {
                            // Reverse lookup by value: a linear scan of jsClassPrototypeMap that
                            // takes the first class id whose prototype equals the argument's.
                            var classID = jsClassPrototypeMap.Where(val => val.Value.Equals(arg.Prototype)).FirstOrDefault().Key;
                            returnValue = platformIdClassName[classID];
                        }
                        else
                        {
                            returnValue = "userdata";
                        }
                    }
                    else
                    {
                        returnValue = "object";
                    }
                    break;
                default:
                    break;
            }

            return EngineUtils.ConvertToJsObject(returnValue);
        }

        /// <summary>
        /// Implements lordevel.windows.projectWinRTNamespace(name). It projects the named namespace
        /// when the argument is a string and always returns null; a failed projection goes through
        /// Native.ThrowIfError.
        /// </summary>
        private JavaScriptValue ProjectWinRTNamespace(JavaScriptValue[] arguments)
        {
            JavaScriptValue returnValue = JavaScriptValue.Null;
            if (arguments.Length < 2)
            {
                return returnValue;
            }
            var arg = arguments[1];
            if (arg.ValueType == JavaScriptValueType.String)
            {
                Native.ThrowIfError(Native.JsProjectWinRTNamespace(EngineUtils.ConvertFromJsObject(arg).ToString()));
            }
            return returnValue;
        }

        /// <summary>
        /// Builds the context and wires the engine-level callbacks in order. Any failure stops the
        /// remaining steps and returns a message; "NoError" means every step succeeded.
        /// </summary>
        private string InitContext(int engineId)
        {
            context = runtime.CreateContext();
            // The later native calls act on the current context, so it is set before any of them.
            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return "failed to set current context.";
            }
            if (Native.JsSetPromiseContinuationCallback((task, state) =>
            {
                // Continuations are queued in order. RunScript drains the queue in a loop after
                // each script, and any continuation that enqueues another adds to the queue.
                this.promiseCallbacks.Enqueue(task);
            }, IntPtr.Zero) != JavaScriptErrorCode.NoError)
            {
                return "failed to setup callback for ES6 Promise";
            }
           
            // The return code is not checked here. The engine id travels as the state pointer and
            // comes back in JavaScriptProjectionEnqueueCallbackFromChakra.
            Native.JsSetProjectionEnqueueCallback(projectionEnqueueCallback, new IntPtr(engineId));

            // Makes the "Windows" namespace available to scripts before any script runs.
            if (Native.JsProjectWinRTNamespace("Windows") != JavaScriptErrorCode.NoError)
            {
                return "failed to project windows namespace.";
            }
            // Starts debugging for every engine. A failure here still leaves the context set up by
            // the earlier steps.
            if (Native.JsStartDebugging() != JavaScriptErrorCode.NoError)
            {
                return "failed to start debugging.";
            }
            return "NoError";
        }

        /// <summary>
        /// Walks a dotted path from the global object and returns the object for the last segment,
        /// creating any namespace object that is missing. Null or empty input returns the global
        /// object itself.
        /// </summary>
        private JavaScriptValue GetNamespace(String apiStr)
        {
            JavaScriptValue obj = JavaScriptValue.GlobalObject;

            if (string.IsNullOrEmpty(apiStr))
            {
                return obj;
            }
            // Empty segments are dropped, so "a..b" walks "a" and then "b". The cache key of the
            // last segment is still the unsplit input string.
            String[] split = apiStr.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < split.Length; i++)
            {
                string nameSpace;
                JavaScriptPropertyId propId = JavaScriptPropertyId.FromString(split[i]);

                JavaScriptValue fn = JavaScriptValue.Invalid;
                // For the last segment the whole input is the key. That key equals the joined
                // prefix whenever the input has no empty segments.
                if (i == split.Length - 1)
                {
                    nameSpace = apiStr;
                }
                else
                {
                    // The prefix is built from the segments up to this one. For "a.b.c"
                    // with segment "b" this gives "a.b".
                    nameSpace = string.Join(".", split, 0, i + 1);
                }

                if (!string.IsNullOrEmpty(nameSpace))
                {
                    // Reusing cached objects keeps one object per namespace across registrations,
                    // so two APIs under "a.b" attach to the same object.
                    if (type2function.ContainsKey(nameSpace))
                    {
                        fn = type2function[nameSpace];
                    }
                    else
                    {
                        fn = JavaScriptValue.CreateObject();
                        type2function.Add(nameSpace, fn);
                    }
                }
               
                // An existing property of that name is left in place. The walk still continues
                // into the cached object from type2function, not into that existing property.
                if (!obj.HasProperty(propId))
                {
                    obj.SetProperty(propId, fn, false);
                }

                obj = fn;
            }
            return obj;
        }

        /// <summary>
        /// Reads the file and runs its text under this engine's context. Any .NET exception, such
        /// as one from reading the file, becomes a failed result carrying its message and stack
        /// trace.
        /// </summary>
        internal ScriptResult RunScript(string fileName)
        {
            try
            {
                if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
                {
                    return new ScriptResult("unable to set context");
                }
                using (new JavaScriptContext.Scope(context))
                {
                    if (!context.IsValid)
                    {
                        return new ScriptResult("Invalid context");
                    }
                    return RunScript(File.ReadAllText(fileName), fileName);
                }
            }
            catch (Exception e)
            {
                return new ScriptResult(false, e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Runs script text and then drains the queued Promise continuations. On success the result
        /// text is the completion value after JavaScript string conversion.
        /// </summary>
        internal ScriptResult RunScript(string script, string fileName)
        {
            using (new JavaScriptContext.Scope(context))
            {
                if (!context.IsValid)
                {
                    return new ScriptResult("Invalid context");
                }

                {
                    JavaScriptValue value = JavaScriptValue.Invalid;
                    // The post-increment passes the current source context and advances it for the
                    // next run.
                    if (Native.JsRunScript(script, currentSourceContext++, fileName, out value) != JavaScriptErrorCode.NoError)
                    {
                        JavaScriptValue ex;
                        // The pending exception must be taken and cleared before the script's
                        // error can be read. If that step fails, only a fixed message is returned.
                        if (Native.JsGetAndClearException(out ex) != JavaScriptErrorCode.NoError)
                        {
                            return new ScriptResult("failed to get and clear exception");
                        }
                        // message and stack are read as plain properties, so a thrown value that
                        // is not an Error yields whatever those properties hold; both are passed
                        // through ToString.
                        var ErrorMsg = ex.GetProperty(JavaScriptPropertyId.FromString("message"));
                        var ErrorStack = ex.GetProperty(JavaScriptPropertyId.FromString("stack"));

                        return new ScriptResult(false, ErrorMsg.ToString(), ErrorStack.ToString());

                    }

                    JavaScriptValue result;
                    // Runs queued Promise continuations until none remain. Each one is dequeued
                    // before its call so that a continuation scheduled by the callback is seen on
                    // a later pass.
                    while (promiseCallbacks.Count > 0)
                    {
                        JavaScriptValue callback = promiseCallbacks.Dequeue();
                        // Each continuation is called with no arguments; neither its result nor
                        // its error code is examined.
                        Native.JsCallFunction(callback, null, 0, out result);
                    }
                    return new ScriptResult(true, value.ConvertToString().ToString(), null);
                }
            }
        }

        /// <summary>
        /// Makes the context current, then runs the text under the fixed source name "eval".
        /// </summary>
        internal ScriptResult Eval(string script)
        {
            if(Native.JsSetCurrentContext(context)!= JavaScriptErrorCode.NoError)
            {
                return new ScriptResult("Invalid context");
            }
            return RunScript(script, "eval");
        }

        /// <summary>
        /// Locks on the instance, so collection does not interleave with the other locked members.
        /// </summary>
        internal void CollectGarbage()
        {
            lock (this)
            {
                if (!context.IsValid || (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError))
                {
                    return;
                }
                if (runtime.IsValid)
                {
                    runtime.CollectGarbage();
                }
            }
        }

        /// <summary>
        /// Exposes a host function at a dotted path, and calls to it raise ApiNotification with id.
        /// For example, "a.b.f" creates or reuses objects a and a.b and sets a.b.f, while "f" is
        /// set on the global object.
        /// </summary>
        internal void RegisterApi(int id, string apiStr)
        {
            if (!context.IsValid)
            {
                return;
            }
            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            string nameSpace = null;
            String apiName = apiStr;
            if (apiStr.LastIndexOf('.') > 0)
            {
                nameSpace = apiStr.Remove(apiStr.LastIndexOf('.'));
                apiName = apiStr.Remove(0, apiStr.LastIndexOf('.') + 1);
            }
            JavaScriptValue obj = GetNamespace(nameSpace);
            JavaScriptPropertyId propId = JavaScriptPropertyId.FromString(apiName);
            // The id rides along as callback data, and onApiNotificationFromChakra turns it back
            // into an int.
            JavaScriptValue fn = JavaScriptValue.CreateFunction(onApiNotificationFromChakraDelegate, new IntPtr(id));
            obj.SetProperty(propId, fn, false);

        }

        /// <summary>
        /// Handles calls to functions added by RegisterApi. Construct calls, and calls made with no
        /// ApiNotification subscriber, return Invalid. Arguments are converted from index 1, which
        /// skips this.
        /// </summary>
        private JavaScriptValue onApiNotificationFromChakra(JavaScriptValue callee, [MarshalAs(UnmanagedType.U1)] bool isConstructCall, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] JavaScriptValue[] arguments, ushort argumentCount, IntPtr callbackData)
        {
            JavaScriptValue result = JavaScriptValue.Invalid;
            if (isConstructCall)
            {
                return result;
            }
            int callbackDataInt = callbackData.ToInt32();
            if (ApiNotification != null)
            {
                var args = EngineUtils.CovertFromJsArgs(arguments, startIndex: 1);
                try
                {
                    result = EngineUtils.ConvertToJsObject(ApiNotification.Invoke(callbackDataInt, args));

                    // A valid result for which HasException reports true is replaced by Invalid.
                    if (result.IsValid && result.HasException())
                    {
                        result = JavaScriptValue.Invalid;
                    }
                }
                catch (Exception e)
                {
                    // A host exception becomes a pending JavaScript exception that carries only
                    // its message; result stays Invalid.
                    JavaScriptContext.SetException(EngineUtils.ConvertToJsObject(new LordevelExceptionInfo(e.Message)));
                }
            }
            return result;
        }

        /// <summary>
        /// Registers a constructor at nameSpace.className with class id id. The constructor
        /// property is set before the lists are stored; because Dictionary.Add throws on a repeated
        /// key, each id can be registered only once per engine. Null lists are stored as empty
        /// lists.
        /// </summary>
        internal void RegisterClass(int id, string nameSpace, string className, string[] properties, string[] readOnlyProperties, string[] methods)
        {
            if (!context.IsValid)
            {
                return;
            }
            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            JavaScriptValue obj = GetNamespace(nameSpace);
            JavaScriptPropertyId propId = JavaScriptPropertyId.FromString(className);
            JavaScriptValue fn = JavaScriptValue.CreateFunction(onClassNotificationFromChakraDelegate, new IntPtr(id));
            obj.SetProperty(propId, fn, false);
            jsClassPropertiesMap.Add(id, properties == null? new List<string>():properties.ToList());
            jsClassReadOnlyPropertiesMap.Add(id, readOnlyProperties == null?new List<string>(): readOnlyProperties.ToList());
            jsClassMethodsMap.Add(id, methods == null? new List<string>(): methods.ToList());
            // For example, nameSpace "a.b" and className "C" give "a.b.C", and an empty namespace
            // gives "C".
            platformIdClassName[id] = (string.IsNullOrEmpty(nameSpace) ? className : nameSpace + "." + className);
        }

        /// <summary>
        /// Builds the shared prototype for a class from its stored lists. UpdatePrototype calls it
        /// once per class id, when the first object of that class is created.
        /// </summary>
        private void CreatePrototype(int id)
        {
            List<string> properties = jsClassPropertiesMap[id];
            List<string> readOnlyProperties = jsClassReadOnlyPropertiesMap[id];
            List<string> methods = jsClassMethodsMap[id];
            JavaScriptValue prototype = JavaScriptValue.CreateObject();
            (bool, bool, bool) parentPropertyDetail;
            // Every listed property becomes a getter/setter pair on the prototype. None is
            // configurable, and only "parent" is not enumerable. The read-only list is not used
            // here; read-only names are refused later by the setter callback.
            foreach (string item in properties)
            {
                if (item.Equals("parent"))
                {
                    parentPropertyDetail = (true, false, false); //isReadWrite, enumerable, configurable 
                    CreateProperty(ref prototype, item, parentPropertyDetail.Item1, parentPropertyDetail.Item2, parentPropertyDetail.Item3);
                }
                else
                {
                    parentPropertyDetail = (true, true, false); //isReadWrite, enumerable, configurable 
                    CreateProperty(ref prototype, item, parentPropertyDetail.Item1, parentPropertyDetail.Item2, parentPropertyDetail.Item3);
                }

            }

            // Each listed method becomes a function that dispatches to InvokeMethodNotification.
            foreach (string item in methods)
            {
                CreateAPIOnClass(prototype, item, false);
            }
            // toString is added with the internal handler for every class whose name
            // isLordevelError does not match. It is set after the listed methods, so it replaces a
            // listed method of the same name.
            if (!EngineUtils.isLordevelError(platformIdClassName[id]))
            {
                CreateAPIOnClass(prototype, "toString", true);
            }
            // The prototype is held only in a managed dictionary, which the JavaScript collector
            // does not scan, so AddRef keeps it from being collected.
            prototype.AddRef();
            jsClassPrototypeMap.Add(id, prototype);
        }

        /// <summary>
        /// Runs when a registered class is called. Only construct calls go on, except for alert
        /// widget classes, which may also be called as plain functions.
        /// </summary>
        private JavaScriptValue onClassNotificationFromChakra(JavaScriptValue callee, [MarshalAs(UnmanagedType.U1)] bool isConstructCall, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] JavaScriptValue[] arguments, ushort argumentCount, IntPtr callbackData)
        {
            JavaScriptValue result = JavaScriptValue.Invalid;
            int callbackDataInt = callbackData.ToInt32();
            string platformClassName = platformIdClassName[callbackDataInt];
            if (!isConstructCall && !EngineUtils.IsAlertWidget(platformClassName)) {
                return result;
            }            
            if (WidgetCreationApiNotification != null)
            {
                try {
                    bool isWidget = EngineUtils.isWidget(platformClassName);
                    object[] platformArgs;
                    // argumentCount includes this, so a count below 2 means there is no real
                    // argument; a widget then gets one null argument instead of an empty array.
                    if (argumentCount < 2 && isWidget) {
                        platformArgs = new object[1];
                    } else {
                        platformArgs = EngineUtils.CovertFromJsArgs(arguments, startIndex: 1);
                    }
                    // When the first argument is a dictionary, the full class name is added to it
                    // under "lordevelClassName" before the handler sees it.
                    if (platformArgs.Length > 0 && platformArgs[0] is System.Collections.Generic.Dictionary<string, object> propertValues) {
                        propertValues["lordevelClassName"] = platformClassName;
                    }
                    var notificationResult = WidgetCreationApiNotification.Invoke(callbackDataInt, platformArgs);
                    JavaScriptValue returnValue = JavaScriptValue.Invalid;
                    if (!(notificationResult is IJsConvertible))
                    {
                        returnValue = EngineUtils.ConvertToJsObject(notificationResult);
                        if (returnValue.IsValid)
                        {
                            returnValue.HasException();
                        }
                    }
                    else
                    {
                        IJsConvertible extObj = notificationResult as IJsConvertible;
                        // The GCHandle keeps the host object alive while its JavaScript wrapper
                        // exists; finalizeDelegate frees the handle when the wrapper is collected.
                        result = JavaScriptValue.CreateExternalObject(GCHandle.ToIntPtr(GCHandle.Alloc(extObj)), finalizeDelegate);
                        // Records the wrapper so later calls can get from the host object to its
                        // JavaScript value, for example as the this value in ExecuteCallBack.
                        platformObjIdJsObjMap[extObj] = result;
                        // Non-alert widgets are not protected here, and only form widgets get
                        // their child properties. Every other created object, alert widgets
                        // included, gets AddRef and stays alive until it is released.
                        if (isWidget && !EngineUtils.IsAlertWidget(platformClassName)) {
                            if (EngineUtils.isFormWidget(platformClassName)) {
                                CreateProperties(ref result, platformArgs, arguments);
                            }
                        } else {
                            result.AddRef();
                        }
                        // Sets the class prototype, building it on first use, after any own
                        // properties have been defined.
                        UpdatePrototype(ref result, callbackDataInt);
                        (extObj as IWidget)?.PostCreation?.Invoke();
                    }
                }
                catch(Exception e)
                {
                    JavaScriptContext.SetException(EngineUtils.ConvertToJsObject(new LordevelExceptionInfo(e.Message)));
                }

            }
            
            return result;
        }

        /// <summary>
        /// Builds the class prototype on first use and then assigns it, so a class that never has
        /// an object never gets a prototype.
        /// </summary>
        private void UpdatePrototype(ref JavaScriptValue customObject, int classId)
        {
            if (!jsClassPrototypeMap.ContainsKey(classId))
            {
                CreatePrototype(classId);
            }

            var prototype = jsClassPrototypeMap[classId];
            customObject.Prototype = prototype;
        }

        /// <summary>
        /// Defines child accessors on a form widget from its configuration. platformArgs was
        /// converted from index 1, so platformArgs[2] is the JavaScript arguments[3]: for new F(x,
        /// y, cfg), platformArgs is [x, y, cfg]. With fewer than three converted arguments the
        /// object is left unchanged.
        /// </summary>
        private void CreateProperties(ref JavaScriptValue customObject, Object[] platformArgs, JavaScriptValue[] arguments)
        {
            if (platformArgs.Length < 3)
            {
                return;
            }
            var platformConfig = platformArgs[2] as Dictionary<string, object>;
            if (platformConfig != null && platformConfig.ContainsKey("directChildrenIDs"))
            {
                var propertyNameList = platformConfig["directChildrenIDs"] as Array;
                if (propertyNameList != null)
                {
                    // Each name becomes a read-only, non-enumerable, configurable accessor. The
                    // foreach casts every element to string, so a non-string element throws, and
                    // the caller's catch turns that into a JavaScript exception.
                    foreach (string item in propertyNameList)
                    {
                        CreateProperty(ref customObject, item, false, false, true);
                    }
                }
                JavaScriptPropertyId directChildrenIDsPropId = JavaScriptPropertyId.FromString("directChildrenIDs");
                // Stores the original JavaScript array, not the converted one, as a
                // non-enumerable, non-configurable data property.
                JavaScriptValue value = arguments[3].GetProperty(directChildrenIDsPropId);
                SetProperty(ref customObject, "directChildrenIDs", false, false, false, value);
            }

        }
        /// <summary>
        /// Defines an accessor whose getter, and also a setter when isReadWrite is true, carry the
        /// name's id from id2PropertyName as callback data. An empty name or an invalid object is
        /// ignored.
        /// </summary>
        private void CreateProperty(ref JavaScriptValue customObject, string propertyName, bool isReadWrite, bool iEnumerable, bool isConfigurable)
        {
            if (string.IsNullOrEmpty(propertyName) || !customObject.IsValid)
            {
                return;
            }
            IntPtr intPtr;
            // Finds an existing id by name with a linear scan; names are unique in the table, so
            // Single finds exactly one. A new name takes propertycounter's value, so the first
            // name gets 1 and the next new name gets 2.
            if (id2PropertyName.ContainsValue(propertyName))
            {
                intPtr = id2PropertyName.Where((d) => d.Value == propertyName).Single().Key;
            }
            else
            {
                intPtr = new IntPtr(propertycounter++);
                id2PropertyName.Add(intPtr, propertyName);
            }
            JavaScriptPropertyId propId = JavaScriptPropertyId.FromString(propertyName);
            JavaScriptValue attributeObj = JavaScriptValue.CreateObject();
            JavaScriptPropertyId enumerablePropId = JavaScriptPropertyId.FromString("enumerable");
            JavaScriptValue enumerableValue = JavaScriptValue.FromBoolean(iEnumerable);
            JavaScriptPropertyId configurablePropId = JavaScriptPropertyId.FromString("configurable");
            JavaScriptValue configurableValue = JavaScriptValue.FromBoolean(isConfigurable);
            JavaScriptPropertyId getPropId = JavaScriptPropertyId.FromString("get");
            JavaScriptValue getFn = JavaScriptValue.CreateFunction(onGetPropertyNotificationFromChakraDelegate, intPtr);
            attributeObj.SetProperty(enumerablePropId, enumerableValue, false);
            attributeObj.SetProperty(configurablePropId, configurableValue, false);
            attributeObj.SetProperty(getPropId, getFn, false);
            if (isReadWrite)
            {
                JavaScriptPropertyId object2PropId = JavaScriptPropertyId.FromString("set");
                JavaScriptValue setFn = JavaScriptValue.CreateFunction(onSetPropertyNotificationFromChakraDelegate, intPtr);
                attributeObj.SetProperty(object2PropId, setFn, false);
            }
            // Without a set function the property has only a getter, so an assignment from
            // JavaScript never reaches onSetPropertyNotificationFromChakra.
            customObject.DefineProperty(propId, attributeObj);
        }
        /// <summary>
        /// Defines a data property holding value. The descriptor has no writable field, so under
        /// defineProperty defaults the property is not writable.
        /// </summary>
        private void SetProperty(ref JavaScriptValue customObject, string propertyName, bool isReadWrite, bool iEnumerable, bool isConfigurable, JavaScriptValue value)
        {
            if (string.IsNullOrEmpty(propertyName) || !customObject.IsValid)
            {
                return;
            }
            JavaScriptPropertyId propId = JavaScriptPropertyId.FromString(propertyName);
            JavaScriptValue attributeObj = JavaScriptValue.CreateObject();
            JavaScriptPropertyId enumerablePropId = JavaScriptPropertyId.FromString("enumerable");
            JavaScriptValue enumerableValue = JavaScriptValue.FromBoolean(iEnumerable);
            JavaScriptPropertyId configurablePropId = JavaScriptPropertyId.FromString("configurable");
            JavaScriptValue configurableValue = JavaScriptValue.FromBoolean(isConfigurable);
            attributeObj.SetProperty(enumerablePropId, enumerableValue, false);
            attributeObj.SetProperty(configurablePropId, configurableValue, false);
            attributeObj.SetProperty(JavaScriptPropertyId.FromString("value"), value, false);
            customObject.DefineProperty(propId, attributeObj);
        }
        /// <summary>
        /// Adds a function named apiName that shares the name's id with any accessor of the same
        /// name. implementInternal picks the toString handler instead of the
        /// InvokeMethodNotification route.
        /// </summary>
        private void CreateAPIOnClass(JavaScriptValue customObject, string apiName, Boolean implementInternal = false)
        {
            if (string.IsNullOrEmpty(apiName) || !customObject.IsValid)
            {
                return;
            }
            IntPtr intPtr;
            if (id2PropertyName.ContainsValue(apiName))
            {
                intPtr = id2PropertyName.Where((d) => d.Value == apiName).Single().Key;
            }
            else
            {
                intPtr = new IntPtr(propertycounter++);
                id2PropertyName.Add(intPtr, apiName);
            }
            JavaScriptPropertyId propId = JavaScriptPropertyId.FromString(apiName);
            JavaScriptValue fn = JavaScriptValue.Invalid;
            if (implementInternal)
            {
                fn = JavaScriptValue.CreateFunction(onInternalClassAPINotificationFromChakraDelegate, intPtr);

            }
            else
            {
                fn = JavaScriptValue.CreateFunction(onClassAPINotificationFromChakraDelegate, intPtr);
            }
            customObject.SetProperty(propId, fn, false);
        }

        /// <summary>
        /// Handles internally implemented methods. Only toString is recognised, other names return
        /// Invalid, and arguments[0] is the this value.
        /// </summary>
        private JavaScriptValue onInternalClassAPINotificationFromChakra(JavaScriptValue callee, [MarshalAs(UnmanagedType.U1)] bool isConstructCall, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] JavaScriptValue[] arguments, ushort argumentCount, IntPtr callbackData)
        {
            JavaScriptValue result = JavaScriptValue.Invalid;

            if (id2PropertyName.ContainsKey(callbackData))
            {
                if (id2PropertyName[callbackData].Equals("toString"))
                {
                    return ToString(arguments[0]);
                }
            }
            return result;
        }

        /// <summary>
        /// Gives "[object X]" for an external object, where X is the part of the class name after
        /// the last dot, so "a.b.C" gives "[object C]". A class name without a dot, or an object
        /// whose prototype is not a registered one, gives "[object Object]", and non-external
        /// values give Invalid.
        /// </summary>
        private JavaScriptValue ToString(JavaScriptValue obj)
        {
            JavaScriptValue returnValue = JavaScriptValue.Invalid;
            if (obj.HasExternalData)
            {

                string stringValue = "[object Object]";
                if (jsClassPrototypeMap.ContainsValue(obj.Prototype))
                {
                    var classID = jsClassPrototypeMap.Where(val => val.Value.Equals(obj.Prototype)).FirstOrDefault().Key;
                    var platformClassName = platformIdClassName[classID];
                    int lastIndex = platformClassName.LastIndexOf(".");
                    if (lastIndex > -1)
                    {
                        stringValue = "[object " + platformClassName.Substring(lastIndex + 1) + "]";
                    }
                }
                returnValue = EngineUtils.ConvertToJsObject(stringValue);

            }
            return returnValue;
        }

        /// <summary>
        /// Forwards a class method call. The name comes from the callback data, this is unwrapped
        /// from the external data of arguments[0], and the remaining arguments are converted from
        /// index 1.
        /// </summary>
        private JavaScriptValue onClassAPINotificationFromChakra(JavaScriptValue callee, [MarshalAs(UnmanagedType.U1)] bool isConstructCall, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] JavaScriptValue[] arguments, ushort argumentCount, IntPtr callbackData)
        {
            JavaScriptValue result = JavaScriptValue.Invalid;

            if (id2PropertyName.ContainsKey(callbackData))
            {
                string apiName = id2PropertyName[callbackData];
                var thisObject = EngineUtils.GetIJsConvertible(arguments[0].ExternalData);
                if (InvokeMethodNotification != null)
                {
                    var args = EngineUtils.CovertFromJsArgs(arguments, startIndex: 1);
                    try
                    {
                        result = EngineUtils.ConvertToJsObject(InvokeMethodNotification.Invoke(thisObject, apiName, args));

                        if (result.IsValid && result.HasException())
                        {
                            result = JavaScriptValue.Invalid;
                        }
                    }
                    catch (Exception e)
                    {
                        JavaScriptContext.SetException(EngineUtils.ConvertToJsObject(new LordevelExceptionInfo(e.Message)));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Setter for class accessors. It finds the class from the this value's prototype and
        /// checks the read-only list, raising a TypeError with code 1105 for a listed name;
        /// otherwise it converts arguments[1] and raises SetPropertyNotification. The language
        /// ignores a setter's return value, so returning callee does not affect the script.
        /// </summary>
        private JavaScriptValue onSetPropertyNotificationFromChakra(JavaScriptValue callee, [MarshalAs(UnmanagedType.U1)] bool isConstructCall, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] JavaScriptValue[] arguments, ushort argumentCount, IntPtr callbackData)
        {
            if (id2PropertyName.ContainsKey(callbackData))
            {
                string propertyName = id2PropertyName[callbackData];
                // If the prototype is not found, FirstOrDefault yields key 0, so class 0's
                // read-only list is checked instead when that class exists.
                var classID = jsClassPrototypeMap.Where(val => val.Value.Equals(arguments[0].Prototype)).FirstOrDefault().Key;
                if (jsClassReadOnlyPropertiesMap.TryGetValue(classID, out List<string> readOnlyList) && readOnlyList.Contains(propertyName))
                {
                    JavaScriptContext.SetException(EngineUtils.ConvertToJsObject(new LordevelExceptionInfo(1105, "TypeError", "setting a property that has only a getter")));
                    return callee;
                }
                var thisObject = EngineUtils.GetIJsConvertible(arguments[0].ExternalData);
                object value = EngineUtils.ConvertFromJsObject(arguments[1]);
                if (SetPropertyNotification != null)
                {
                    try
                    {
                        SetPropertyNotification.Invoke(thisObject, propertyName, value);
                    }
                    catch (Exception e)
                    {
                        JavaScriptContext.SetException(EngineUtils.ConvertToJsObject(new LordevelExceptionInfo(e.Message)));
                    }
                }
            }
            return callee;
        }

        /// <summary>
        /// Getter for class accessors and child accessors. It returns Invalid when the name is
        /// unknown, when there is no subscriber, or when the handler throws.
        /// </summary>
        private JavaScriptValue onGetPropertyNotificationFromChakra(JavaScriptValue callee, [MarshalAs(UnmanagedType.U1)] bool isConstructCall, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] JavaScriptValue[] arguments, ushort argumentCount, IntPtr callbackData)
        {
            JavaScriptValue returnValue = JavaScriptValue.Invalid;
            if (id2PropertyName.ContainsKey(callbackData))
            {
                string propertyName = id2PropertyName[callbackData];
                var thisObject = EngineUtils.GetIJsConvertible(arguments[0].ExternalData);

                if (GetPropertyNotification != null)
                {
                    try
                    {
                        returnValue = EngineUtils.ConvertToJsObject(GetPropertyNotification.Invoke(thisObject, propertyName));

                        if (returnValue.IsValid && returnValue.HasException())
                        {
                            returnValue = JavaScriptValue.Invalid;
                        }
                    }
                    catch (Exception e)
                    {
                        JavaScriptContext.SetException(EngineUtils.ConvertToJsObject(new LordevelExceptionInfo(e.Message)));
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Called by the runtime when an external wrapper is collected. The map entry is removed
        /// before the notification and the GCHandle is freed last, so Target is still valid while
        /// subscribers run. All of this happens only when FinalizeNotification has a subscriber.
        /// </summary>
        private static void onExternalCustomObjectFinalizeCallback(IntPtr data)
        {
            if (FinalizeNotification != null)
            {
                var gc = (GCHandle)(data);
                IJsConvertible UidObj = gc.Target as IJsConvertible;
                platformObjIdJsObjMap[UidObj] = JavaScriptValue.Invalid;
                platformObjIdJsObjMap.Remove(UidObj);
                FinalizeNotification.Invoke(UidObj);
                gc.Free();
            }
        }


        /// <summary>
        /// Resolves a dotted path from the global object and returns the final value converted to a
        /// host object; for example, "a.b.f" reads a, then a.b, then f. It only looks the value up
        /// and calls nothing.
        /// </summary>
        internal object GetFunctionWithName(string functionName)
        {
            object result = null;

            lock (this)
            {
                if (!context.IsValid)
                {
                    return null;
                }
                if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
                {
                    return null;
                }

                // A dot at position 0 does not count, so ".f" is looked up as a single property
                // name.
                if (functionName.IndexOf('.') > 0)
                {
                    var names = functionName.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    if (names.Length > 0)
                    {
                        JavaScriptValue globalObject = JavaScriptValue.GlobalObject;
                        string lastProperty = names[names.Length - 1];
                        for (int index = 0; index < names.Length - 1; index++)
                        {
                            JavaScriptPropertyId propID = JavaScriptPropertyId.FromString(names[index]);
                            globalObject = globalObject.GetProperty(propID);
                        }
                        JavaScriptPropertyId finalpropID = JavaScriptPropertyId.FromString(lastProperty);
                        result = EngineUtils.ConvertFromJsObject(globalObject.GetProperty(finalpropID));
                    }
                }
                else
                {
                    JavaScriptPropertyId propID = JavaScriptPropertyId.FromString(functionName);
                    result = EngineUtils.ConvertFromJsObject(JavaScriptValue.GlobalObject.GetProperty(propID));
                }
                return result;
            }
        }
        /// <summary>
        /// Calls a JavaScript function held in a JsFunction, with this set to the wrapper of
        /// thisObjectId, or to the global object when thisObjectId is null or has no wrapper.
        /// Returns null when Obj is not a valid function.
        /// </summary>
        internal object ExecuteCallBack(IJsConvertible thisObjectId, object Obj, object[] args)
        {
            object result = null;

            lock (this)
            {
                if (!context.IsValid)
                {
                    return null;
                }
                if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
                {
                    return null;
                }
                {
                    JsFunction function = Obj as JsFunction;
                    if (function != null)
                    {
                        JavaScriptValue funcPtr = function.NativePtr;
                        JavaScriptValue thisObj = (thisObjectId != null && platformObjIdJsObjMap.ContainsKey(thisObjectId)) ? platformObjIdJsObjMap[thisObjectId] : JavaScriptValue.GlobalObject;
                        if (funcPtr.IsValid && funcPtr.ValueType == JavaScriptValueType.Function)
                        {
                            // The native call takes this as its first argument, so it is
                            // prepended: host args [1, 2] become [this, 1, 2], and no args become
                            // [this].
                            JavaScriptValue[] cbArgs = EngineUtils.ConvertToJsArgs(args, this);
                            if (cbArgs == null || cbArgs.Length == 0)
                            {
                                cbArgs = new JavaScriptValue[] { thisObj };
                            }
                            else
                            {
                                List<JavaScriptValue> jsCbArgs = new List<JavaScriptValue>(cbArgs);
                                jsCbArgs.Insert(0, thisObj);
                                cbArgs = jsCbArgs.ToArray();
                            }
                            JavaScriptValue responce = JavaScriptValue.Invalid;
                            Native.JsCallFunction(funcPtr, cbArgs, (ushort)cbArgs.Length, out responce);
                            // A pending JavaScript exception is cleared, converted to JSON text
                            // and rethrown to the caller as a .NET Exception.
                            if (JavaScriptContext.HasException)
                            {
                                throw new Exception(EngineUtils.GetJsonString(EngineUtils.ConvertToJsObject(EngineUtils.ConvertFromJsObject(JavaScriptContext.GetAndClearException()))));
                            }
                            result = EngineUtils.ConvertFromJsObject(responce);
                        }
                    }
                }
            }
            return result;
        }



        /// <summary>
        /// Wraps an existing host object as an external JavaScript object of the given class, but
        /// only once: an object already in the map is left as it is. With protect, a reference is
        /// added, so the wrapper survives until unProtectValueFromGarbageCollection.
        /// </summary>
        internal void NotifyHostObjectCreationToJS(IJsConvertible clonedObjectUid, int platformClassId, bool protect = false)
        {

            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            if (platformObjIdJsObjMap.ContainsKey(clonedObjectUid))
            {
                return;
            }
            JavaScriptValue retVal = JavaScriptValue.CreateExternalObject(GCHandle.ToIntPtr(GCHandle.Alloc(clonedObjectUid)), finalizeDelegate);
            platformObjIdJsObjMap[clonedObjectUid] = retVal;
            UpdatePrototype(ref retVal, platformClassId);
            if (protect)
            {
                retVal.AddRef();
            }
        }

        /// <summary>
        /// Adds one reference to the wrapper, if one exists. Each call needs a matching unProtect
        /// call before the wrapper can be collected.
        /// </summary>
        internal void protectValueFromGarbageCollection(IJsConvertible objUid)
        {

            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            JavaScriptValue obj = GetJsObjectFromExternalObject(objUid);

            if (obj.IsValid)
            {
                obj.AddRef();
            }
        }

        /// <summary>
        /// Does what the single form does for each object, skipping objects that have no wrapper.
        /// </summary>
        internal void protectValuesFromGarbageCollection(IJsConvertible[] objUids)
        {

            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            foreach (IJsConvertible objUid in objUids)
            {
                JavaScriptValue obj = GetJsObjectFromExternalObject(objUid);
                if (obj.IsValid)
                {
                    obj.AddRef();
                }
            }
        }

        /// <summary>
        /// Releases one reference taken by a protect call or by creation with protection. Objects
        /// that have no wrapper are ignored.
        /// </summary>
        internal void unProtectValueFromGarbageCollection(IJsConvertible objUid)
        {

            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            JavaScriptValue obj = GetJsObjectFromExternalObject(objUid);

            if (obj.IsValid)
            {
                obj.Release();
            }
        }

        /// <summary>
        /// The release is left to JsFunction, and a null argument is ignored.
        /// </summary>
        internal void unProtectFunctionObjFromGarbageCollection(JsFunction fncObj)
        {
            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            if (fncObj != null)
            {
                fncObj.Release();
            }
        }

        /// <summary>
        /// Releases one reference for each object that has a wrapper, mirroring
        /// protectValuesFromGarbageCollection.
        /// </summary>
        internal void unProtectValuesFromGarbageCollection(IJsConvertible[] objUids)
        {

            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            foreach (IJsConvertible objUid in objUids)
            {
                JavaScriptValue obj = GetJsObjectFromExternalObject(objUid);
                if (obj.IsValid)
                {
                    obj.Release();
                }
            }
        }

        /// <summary>
        /// Makes uid's wrapper the property id of parentUid's wrapper. Both objects must already be
        /// wrapped, or nothing happens.
        /// </summary>
        internal void AddProperty(string id, IJsConvertible uid, IJsConvertible parentUid, bool protect = false)
        {
            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            JavaScriptValue valueToBeObserved = GetJsObjectFromExternalObject(uid);
            if (!valueToBeObserved.IsValid)
            {
                return;
            }
            JavaScriptValue parentValue = GetJsObjectFromExternalObject(parentUid);
            if (!parentValue.IsValid)
            {
                return;
            }
            JavaScriptPropertyId propID = JavaScriptPropertyId.FromString(id);
            // Any existing property, such as a child accessor from CreateProperties, is deleted
            // first. Those accessors are configurable, so the delete succeeds and the new data
            // property can take their place.
            if (parentValue.HasProperty(propID))
            {
                parentValue.DeleteProperty(propID, false);
            }
            // Made configurable so RemoveProperty and ResetWidget can delete it later. It is not
            // enumerable and, having no writable field, not writable.
            SetProperty(ref parentValue, id, isReadWrite: false, iEnumerable: false, isConfigurable: true, value: valueToBeObserved);
            if (protect)
            {
                valueToBeObserved.AddRef();
            }
        }

        /// <summary>
        /// List form of AddProperty. idList and uidList are parallel and walked by uidList's count,
        /// so idList needs at least that many entries. Entries whose object has no wrapper are
        /// skipped, and the others replace any existing property.
        /// </summary>
        internal void AddProperty(List<string> idList, List<IJsConvertible> uidList, IJsConvertible parentUid, bool protect = false)
        {
            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            JavaScriptValue parentValue = GetJsObjectFromExternalObject(parentUid);
            if (!parentValue.IsValid)
            {
                return;
            }

            int count = uidList.Count;
            for (int i = 0; i < count; i++)
            {
                JavaScriptValue value = GetJsObjectFromExternalObject(uidList[i]);
                if (value.IsValid)
                {
                    string id = idList[i];
                    JavaScriptPropertyId propID = JavaScriptPropertyId.FromString(id);
                    if (parentValue.HasProperty(propID))
                    {
                        parentValue.DeleteProperty(propID, false);
                    }
                    SetProperty(ref parentValue, id, isReadWrite: false, iEnumerable: false, isConfigurable: true, value: value);
                    if (protect)
                    {
                        value.AddRef();
                    }
                }
            }
        }

        /// <summary>
        /// Returns Invalid for null and for objects that have no wrapper in the shared map.
        /// </summary>
        private JavaScriptValue GetJsObjectFromExternalObject(IJsConvertible extObj)
        {
            JavaScriptValue result = JavaScriptValue.Invalid;
            if (extObj != null && platformObjIdJsObjMap.ContainsKey(extObj))
            {
                result = platformObjIdJsObjMap[extObj];
            }
            return result;
        }


        /// <summary>
        /// Deletes idList[i] from the parent for each uidList[i] that has a wrapper, and with
        /// unProtect releases one reference on each. idList must be at least as long as uidList.
        /// </summary>
        internal void RemoveProperty(List<string> idList, List<IJsConvertible> uidList, IJsConvertible parentUid, bool unProtect = false)
        {
            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            JavaScriptValue parentValue = GetJsObjectFromExternalObject(parentUid);
            if (!parentValue.IsValid)
            {
                return;
            }

            int count = uidList.Count;
            for (int i = 0; i < count; i++)
            {
                JavaScriptValue value = GetJsObjectFromExternalObject(uidList[i]);
                if (value.IsValid)
                {
                    parentValue.DeleteProperty(JavaScriptPropertyId.FromString(idList[i]), false);

                    if (unProtect)
                    {
                        value.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Single form of RemoveProperty. Both the child and the parent must have wrappers, or
        /// nothing is deleted or released.
        /// </summary>
        internal void RemoveProperty(string id, IJsConvertible uid, IJsConvertible parentUid, bool unProtect = false)
        {
            if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
            {
                return;
            }
            JavaScriptValue value = GetJsObjectFromExternalObject(uid);
            if (!value.IsValid)
            {
                return;
            }

            JavaScriptValue parentValue = GetJsObjectFromExternalObject(parentUid);
            if (!parentValue.IsValid)
            {
                return;
            }

            parentValue.DeleteProperty(JavaScriptPropertyId.FromString(id), false);

            if (unProtect)
            {
                value.Release();
            }
        }
        /// <summary>
        /// Under the instance lock, releases the context and then disposes the runtime. If the
        /// context cannot be made current, neither is released.
        /// </summary>
        internal void ReleaseContext()
        {
            lock (this)
            {
                if (Native.JsSetCurrentContext(context) != JavaScriptErrorCode.NoError)
                {
                    return;
                }
                if (context.IsValid)
                {
                    context.Release();
                }

                Native.JsDisposeRuntime(runtime);
            }
        }
        /// <summary>
        /// Converts a host value to JavaScript and then to JSON text.
        /// </summary>
        internal string GetJsonString(object obj)
        {
            return EngineUtils.GetJsonString(EngineUtils.ConvertToJsObject(obj));
        }
        
        /// <summary>
        /// Converts a host value to JavaScript and applies JavaScript string conversion, so the
        /// number 1 becomes "1".
        /// </summary>
        internal string GetJsString(object obj)
        {
            JavaScriptValue strValue = EngineUtils.ConvertToJsObject(obj);
            strValue = strValue.ConvertToString();
            return strValue.ToString();
        }
        /// <summary>
        /// Clears a widget's own properties except directChildrenIDs, then rebuilds one read-only,
        /// configurable child accessor for each name in that array. An object without a wrapper is
        /// left alone.
        /// </summary>
        internal void ResetWidget(IJsConvertible uid)
        {
            JavaScriptValue value = GetJsObjectFromExternalObject(uid);
            if (value.IsValid)
            {
                // The name list is a snapshot taken before any deletion, so removing properties
                // does not shift the loop.
                JavaScriptValue names = value.GetOwnPropertyNames();

                JavaScriptPropertyId lengthPropId = JavaScriptPropertyId.FromString("length");
                JavaScriptValue length = names.GetProperty(lengthPropId);
                for (int i = 0; i < length.ToDouble(); i++)
                {
                    JavaScriptValue name = names.GetIndexedProperty(JavaScriptValue.FromInt32(i));
                    string propertyName = name.ToString();
                    if (!propertyName.Equals("directChildrenIDs"))
                    {
                        value.DeleteProperty(JavaScriptPropertyId.FromString(propertyName), false);
                    }
                }
                JavaScriptValue directChildrenIDs = value.GetProperty(JavaScriptPropertyId.FromString("directChildrenIDs"));
                if (directChildrenIDs.ValueType == JavaScriptValueType.Array)
                {
                    var pList = EngineUtils.ConvertFromJsObject(directChildrenIDs) as object[];
                    if (pList != null)
                    {
                        // Elements are cast to string, as in CreateProperties.
                        foreach (string item in pList)
                        {
                            CreateProperty(ref value, item, false, false, true);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Calls Debug.writeln(info), taken from the global object, with the global object as this.
        /// </summary>
        internal void Log(String info)
        {
            JavaScriptValue globalObject = JavaScriptValue.GlobalObject;
            JavaScriptValue debugObj = globalObject.GetProperty(JavaScriptPropertyId.FromString("Debug"));
            JavaScriptValue logFn = debugObj.GetProperty(JavaScriptPropertyId.FromString("writeln"));
            JavaScriptValue argval = JavaScriptValue.FromString(info);
            JavaScriptValue[] args = { globalObject, argval };
            logFn.CallFunction(args);
        }
    }
}
