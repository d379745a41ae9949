using System;
using Xunit;

namespace Sdk.Tests
{
    public class StartTests
    {
        [Fact]
        public void RunsFileThenEvaluatesLinesAndReportsScriptErrors()
        {
            string output = ScriptRunner.Run(
                "function twice(x) { return x * 2; }\nDebug.writeln('loaded ' + twice(2));\n'file done'",
                new[] { "twice(21)", "var o = { a: [1, 'b'] }; JSON.stringify(o)", "(function inner() { throw new Error('boom'); })()", "twice(1)" });
            Console.Error.WriteLine(output);
            Assert.Contains("loaded 4", output);
            Assert.Contains("file done", output);
            Assert.Contains("42", output);
            Assert.Contains("{\"a\":[1,\"b\"]}", output);
            Assert.Contains("Error: boom", output);
            Assert.Contains("inner", output);
        }
    }
}
