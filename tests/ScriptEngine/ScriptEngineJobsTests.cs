using System;
using System.Threading;
using Framework;
using ScriptEngineComponent;
using Xunit;

namespace Sdk.Tests
{
    /// <summary>
    /// A native class that calls script functions back from its own thread.
    /// </summary>
    public static class BackgroundCaller
    {
        private static readonly ManualResetEventSlim returned = new ManualResetEventSlim();

        /// <summary>
        /// Calls compute(x) and waits for its result, then compute(-1), which throws, then hands
        /// both outcomes to report without waiting.
        /// </summary>
        public static void Start(IJSFunction compute, IJSFunction report, int x)
        {
            returned.Reset();
            new Thread(() =>
            {
                try
                {
                    LuaTable result = (LuaTable)compute.doExecuteClosure(new object[] { x }, false)[0];
                    string error;
                    try
                    {
                        compute.doExecuteClosure(new object[] { -1 }, false);
                        error = "none";
                    }
                    catch (Exception e)
                    {
                        error = e.Message;
                    }
                    report.doExecuteClosure(new object[] { result["doubled"], ((LuaTable)result["list"]).getLength(), error }, true);
                }
                catch (Exception e)
                {
                    // A broken call fails the test instead of ending the test run.
                    report.doExecuteClosure(new object[] { e.Message, 0, "" }, true);
                }
                returned.Set();
            }).Start();
        }

        /// <summary>True once the thread's report call has returned.</summary>
        public static bool WaitForReturn()
        {
            return returned.Wait(5000);
        }
    }

    public class ScriptEngineJobsTests
    {
        [Fact]
        public void LordevelTypeAndMemoryUsageAnswerScripts()
        {
            string output = ScriptRunner.Run("var facade = new LordevelJSFacade('types');", new[]
            {
                "[1, 's', [], null, undefined, true, function () {}, {}, new Error('e'), facade].map(lordevel.type).join()",
                "Number(lordevel.jsMemoryUsage()) > 0",
            });
            Assert.Contains("number,string,array,null,undefined,boolean,function,object,error,LordevelJSFacade", output);
            Assert.Contains("true", output);
        }

        [Fact]
        public void NativeThreadCallsScriptWaitingAndNotWaiting()
        {
            string output = ScriptRunner.RunWith(new[] { typeof(BackgroundCaller) }, @"
BackgroundCaller.Start(
    function (x) { if (x < 0) { throw new Error('negative ' + x); } return { doubled: x * 2, list: [1, null, 'c'] }; },
    function (doubled, length, error) { Debug.writeln('report ' + doubled + ' ' + length + ' ' + error + ' returned first: ' + BackgroundCaller.WaitForReturn()); },
    21);
", until: "report");
            Assert.Contains("report 42 3 ", output);
            Assert.Contains("negative -1", output);
            Assert.Contains("returned first: true", output);
        }
    }
}
