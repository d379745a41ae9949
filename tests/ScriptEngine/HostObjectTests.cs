/*
 * Tests the script engine's bridge to host objects on one engine instance, where each step builds
 * on state left by the steps before it. A class is registered, and three panels are announced to
 * script. A getter delegate supplies each panel's title. The script function keep stores the
 * parent in seen.p. Later expressions reuse seen.p to check adding and removing properties,
 * resetting, and calls through dotted names. Releasing the context ends the sequence.
 */
using System.Collections.Generic;
using ScriptEngineComponent;
using Xunit;

namespace Sdk.Tests
{
    public class HostObjectTests
    {
        private class Panel : IJsConvertible
        {
            internal readonly string Title;

            internal Panel(string title)
            {
                Title = title;
            }
        }

        private static string Eval(ScriptEngine engine, string script)
        {
            ScriptResult result = engine.Eval(script);
            // Passing the result text as the assertion message shows the script error when
            // evaluation fails.
            Assert.True(result.Success, result.Result);
            return result.Result;
        }

        [Fact]
        public void HostObjectsPropertiesProtectionAndNamedFunctionsWork()
        {
            ScriptEngine engine = new ScriptEngine(42);
            engine.RegisterClass(1, "ui", "Panel", new[] { "title" }, new[] { "title" }, null);
            // The getter ignores the property name, so every registered property read on a panel
            // yields its title.
            engine.GetPropertyNotification += (panel, name) => ((Panel)panel).Title;
            Panel parent = new Panel("parent");
            Panel child = new Panel("child");
            Panel other = new Panel("other");
            engine.NotifyHostObjectCreationToJS(parent, 1, protect: true);
            engine.NotifyHostObjectCreationToJS(child, 1);
            engine.NotifyHostObjectCreationToJS(other, 1);

            Eval(engine, "var seen = {}; function keep(p) { seen.p = p; return lordevel.type(p) + ' ' + p.title + ' ' + String(p); }");
            object keep = engine.GetFunctionWithName("keep");
            // The expected text is built in three parts: lordevel.type gives the registered
            // namespace and class "ui.Panel", p.title goes through the getter to "parent", and
            // String(p) gives "[object Panel]".
            Assert.Equal("ui.Panel parent [object Panel]", engine.ExecuteCallBack(null, keep, new object[] { parent }));
            // The catch returns the error's name, so Eval still succeeds while the assignment must
            // throw a TypeError.
            Assert.Equal("TypeError", Eval(engine, "try { seen.p.title = 'x'; 'no error' } catch (e) { e.name }"));

            engine.AddProperty("child", child, parent, protect: true);
            // The list overload pairs names with objects by position.
            engine.AddProperty(new List<string> { "other" }, new List<IJsConvertible> { other }, parent);
            Assert.Equal("child other", Eval(engine, "seen.p.child.title + ' ' + seen.p.other.title"));
            engine.RemoveProperty("child", child, parent, unProtect: true);
            engine.RemoveProperty(new List<string> { "other" }, new List<IJsConvertible> { other }, parent);
            Assert.Equal("undefined undefined", Eval(engine, "typeof seen.p.child + ' ' + typeof seen.p.other"));

            engine.AddProperty("child", child, parent);
            Eval(engine, "seen.p.extra = 1");
            engine.ResetWidget(parent);
            // Zero own names means the reset cleared both the re-added child and the script-added
            // extra.
            Assert.Equal("0", Eval(engine, "Object.getOwnPropertyNames(seen.p).length"));

            Eval(engine, "var ns = { inner: { add: function (a, b) { return this.title + ':' + (a + b); } } }");
            // The first argument becomes this, so add returns the parent's title, then ":", then 1
            // + 2, which gives "parent:3".
            Assert.Equal("parent:3", engine.ExecuteCallBack(parent, engine.GetFunctionWithName("ns.inner.add"), new object[] { 1, 2 }));

            engine.ReleaseContext();
            // After the release, the name lookup returns null.
            Assert.Null(engine.GetFunctionWithName("keep"));
        }
    }
}
