using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Foundation;
using Framework;

namespace ScriptEngineComponent
{
    /// <summary>
    /// The start: creates the script engine, publishes the native classes to scripts, runs the
    /// script files named on the command line, then evaluates script lines from the input until it
    /// ends. Script work and callbacks from background work run one at a time.
    /// </summary>
    public class ConsoleHost
    {
        /// <summary>
        /// The classes published to scripts: public static methods as ClassName.MethodName(...),
        /// public instance methods on objects made by new ClassName(...). Each part adds its
        /// classes here when it joins the build.
        /// </summary>
        internal static readonly Type[] PublishedClasses =
        {
            typeof(IxsaRix.Core.LordevelJSFacade),
            typeof(BinaryDataManager.FFI.BinaryDataFFI),
            typeof(BinaryDataManager.BinaryUtil.DownloadUtil),
            typeof(BinaryDataManager.BinaryUtil.PollingUtility),
            typeof(BinaryDataManager.BinaryUtil.BlobStoreUtil),
            typeof(OfflineObjects.FFI.OfflineObjectsFFI),
            typeof(OfflineObjects.FFI.ObjectSyncFFI),
            typeof(OfflineObjects.FFI.ObjectServiceSyncFFI),
            typeof(OfflineObjects.FFI.GlobalRequestParamsFFI),
            typeof(OfflineObjects.FFI.HttpIntegrityFFI),
        };

        private readonly ScriptEngine engine;
        private readonly TextWriter output;
        private readonly Dictionary<int, MethodInfo[]> staticApis = new Dictionary<int, MethodInfo[]>();
        private readonly Dictionary<int, Type> instanceClasses = new Dictionary<int, Type>();
        private readonly BlockingCollection<Action> callbackQueue = new BlockingCollection<Action>();
        private readonly Thread callbackThread;
        private int nextId = 1;

        /// <summary>
        /// A native object made from script by new ClassName(...).
        /// </summary>
        private class HostObject : IJsConvertible
        {
            internal readonly object Target;

            internal HostObject(object target)
            {
                Target = target;
            }
        }

        internal ConsoleHost(TextWriter output, IEnumerable<Type> classes)
        {
            this.output = output;
            engine = new ScriptEngine(1);
            engine.ApiNotification += OnApi;
            engine.WidgetCreationApiNotification += OnCreate;
            engine.InvokeMethodNotification += OnInvoke;
            foreach (Type type in classes)
            {
                Publish(type);
            }
            callbackThread = new Thread(RunQueuedCallbacks) { IsBackground = true, Name = "script callbacks" };
            callbackThread.Start();
        }

        /// <summary>
        /// dotnet run --project Sdk.csproj -- app.js [more.js ...]
        /// </summary>
        public static int Main(string[] args)
        {
            return Run(args, Console.In, Console.Out, PublishedClasses);
        }

        /// <summary>
        /// Runs the script files, then evaluates each input line, writing every result or error to
        /// the output. Returns 1 when a script file failed, else 0.
        /// </summary>
        internal static int Run(IEnumerable<string> scriptFiles, TextReader input, TextWriter output, IEnumerable<Type> classes)
        {
            output = TextWriter.Synchronized(output);
            ConsoleHost host = new ConsoleHost(output, classes);
            int exitCode = 0;
            foreach (string file in scriptFiles)
            {
                ScriptResult result;
                lock (host.engine)
                {
                    result = host.engine.RunScript(Path.GetFullPath(file));
                }
                host.Print(result);
                if (!result.Success)
                {
                    exitCode = 1;
                }
            }
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                ScriptResult result;
                lock (host.engine)
                {
                    result = host.engine.Eval(line);
                }
                host.Print(result);
            }
            host.Stop();
            return exitCode;
        }

        private void Print(ScriptResult result)
        {
            if (result.Success)
            {
                output.WriteLine(result.Result);
                return;
            }
            output.WriteLine("Error: " + result.Result);
            if (!string.IsNullOrEmpty(result.Stack))
            {
                output.WriteLine(result.Stack);
            }
        }

        /// <summary>
        /// Lets queued callbacks finish, then releases the script context.
        /// </summary>
        private void Stop()
        {
            callbackQueue.CompleteAdding();
            callbackThread.Join();
            engine.ReleaseContext();
        }

        private void Publish(Type type)
        {
            List<string> staticNames = new List<string>();
            foreach (IGrouping<string, MethodInfo> group in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Where(m => !m.IsSpecialName).GroupBy(m => m.Name))
            {
                int id = nextId++;
                staticApis[id] = group.ToArray();
                engine.RegisterApi(id, type.Name + "." + group.Key);
                staticNames.Add(group.Key);
            }
            string[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => !m.IsSpecialName).Select(m => m.Name).Distinct().ToArray();
            if (methods.Length == 0 || type.IsAbstract || type.GetConstructors().Length == 0)
            {
                return;
            }
            JavaScriptPropertyId classPropId = JavaScriptPropertyId.FromString(type.Name);
            JavaScriptValue statics = JavaScriptValue.GlobalObject.GetProperty(classPropId);
            int classId = nextId++;
            instanceClasses[classId] = type;
            engine.RegisterClass(classId, string.Empty, type.Name, null, null, methods);
            // The constructor takes the class name's place; the static methods move onto it.
            JavaScriptValue constructor = JavaScriptValue.GlobalObject.GetProperty(classPropId);
            foreach (string name in staticNames)
            {
                JavaScriptPropertyId propId = JavaScriptPropertyId.FromString(name);
                constructor.SetProperty(propId, statics.GetProperty(propId), false);
            }
        }

        private object OnApi(int id, object[] args)
        {
            return Call(staticApis[id], null, args);
        }

        private object OnCreate(int id, object[] args)
        {
            ConstructorInfo[] constructors = instanceClasses[id].GetConstructors();
            return new HostObject(Call(constructors, null, args));
        }

        private object OnInvoke(IJsConvertible thisObject, string methodName, object[] args)
        {
            object target = ((HostObject)thisObject).Target;
            MethodInfo[] methods = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == methodName).ToArray();
            return Call(methods, target, args);
        }

        /// <summary>
        /// Calls the overload whose parameter count is nearest the argument count, with the
        /// arguments adapted to its parameter types; missing arguments are null. A task's result
        /// is returned in place of the task.
        /// </summary>
        private object Call(MethodBase[] overloads, object target, object[] args)
        {
            MethodBase method = overloads.OrderBy(m => Math.Abs(m.GetParameters().Length - args.Length)).First();
            ParameterInfo[] parameters = method.GetParameters();
            object[] adapted = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                adapted[i] = Adapt(i < args.Length ? args[i] : null, parameters[i].ParameterType);
            }
            try
            {
                if (method is ConstructorInfo constructor)
                {
                    return constructor.Invoke(adapted);
                }
                object result = method.Invoke(target, adapted);
                if (result is Task task)
                {
                    // A published async method gives the script its task's result.
                    task.GetAwaiter().GetResult();
                    return ((MethodInfo)method).ReturnType.GetProperty("Result")?.GetValue(task);
                }
                return result;
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Script functions become IJSFunction, objects and arrays LuaTable (or the dictionary or
        /// list type asked for), numbers the number type asked for.
        /// </summary>
        private object Adapt(object value, Type type)
        {
            if (value == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (value is JsFunction || type == typeof(object) || type == typeof(LuaTable))
            {
                return ToLua(value);
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(IDictionary<,>)))
            {
                return ToDictionary(value as Dictionary<string, object>, type);
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(IList<>)) && value is object[] items)
            {
                Type itemType = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (object item in items)
                {
                    list.Add(Adapt(item, itemType));
                }
                return list;
            }
            if (type.IsArray && value is object[] elements)
            {
                Array array = Array.CreateInstance(type.GetElementType(), elements.Length);
                for (int i = 0; i < elements.Length; i++)
                {
                    array.SetValue(Adapt(elements[i], type.GetElementType()), i);
                }
                return array;
            }
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            return Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Nested objects become the same dictionary type, arrays of objects lists of it, other
        /// arrays List&lt;object&gt;; whole numbers become int (long beyond its range).
        /// </summary>
        private object ToDictionary(Dictionary<string, object> source, Type type)
        {
            if (source == null)
            {
                return null;
            }
            Type[] kinds = type.GetGenericArguments();
            Type dictionaryType = typeof(Dictionary<,>).MakeGenericType(kinds);
            IDictionary result = (IDictionary)Activator.CreateInstance(dictionaryType);
            foreach (KeyValuePair<string, object> entry in source)
            {
                result[Adapt(entry.Key, kinds[0])] = ToDictionaryValue(entry.Value, dictionaryType, kinds[1]);
            }
            return result;
        }

        private object ToDictionaryValue(object value, Type dictionaryType, Type valueType)
        {
            if (value is Dictionary<string, object> inner && valueType == typeof(object))
            {
                return ToDictionary(inner, dictionaryType);
            }
            if (value is object[] items && valueType == typeof(object))
            {
                bool allObjects = items.Length > 0 && items.All(item => item is Dictionary<string, object>);
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(allObjects ? dictionaryType : typeof(object)));
                foreach (object item in items)
                {
                    list.Add(ToDictionaryValue(item, dictionaryType, valueType));
                }
                return list;
            }
            if (value is double number && valueType == typeof(object))
            {
                return EngineUtils.WholeNumber(number);
            }
            return Adapt(value, valueType);
        }

        /// <summary>
        /// The LuaTable form of a script value: objects and arrays become tables, nulls inside
        /// tables LuaNil.
        /// </summary>
        private object ToLua(object value)
        {
            if (value is Dictionary<string, object> dictionary)
            {
                LuaTable table = new LuaTable();
                foreach (KeyValuePair<string, object> entry in dictionary)
                {
                    table.setTable(entry.Key, ToLua(entry.Value) ?? LuaNil.Instance);
                }
                return table;
            }
            if (value is object[] items)
            {
                LuaTable table = new LuaTable(isArray: true);
                foreach (object item in items)
                {
                    table.Add(ToLua(item) ?? LuaNil.Instance);
                }
                return table;
            }
            if (value is JsFunction function)
            {
                function.Host = this;
            }
            return value;
        }

        /// <summary>
        /// Calls a script function for native code. Without noWait it runs the function at once
        /// (after any script work in progress) and returns its result as a LuaTable, LuaNil or
        /// value; a script error comes back as an exception. With noWait the call is queued behind
        /// the other script work and null is returned.
        /// </summary>
        internal object[] ExecuteClosure(JsFunction function, object[] args, bool noWait)
        {
            if (!noWait)
            {
                object result = engine.ExecuteCallBack(null, function, args);
                return new object[] { ToLua(result) ?? LuaNil.Instance };
            }
            try
            {
                callbackQueue.Add(() => engine.ExecuteCallBack(null, function, args));
            }
            catch (InvalidOperationException)
            {
                // The input has ended and the context is being released: the call is dropped.
            }
            return null;
        }

        private void RunQueuedCallbacks()
        {
            foreach (Action callback in callbackQueue.GetConsumingEnumerable())
            {
                try
                {
                    callback();
                }
                catch (Exception e)
                {
                    output.WriteLine("Error: " + e.Message);
                }
            }
        }
    }
}
