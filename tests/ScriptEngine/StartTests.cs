/*
 * Runs a script file and then five input lines, and checks the printed output. The output must
 * hold the file's Debug.writeln line and result, and each line's result. It must also hold a
 * thrown error with its function name. The fourth line shows that evaluation goes on after the
 * third line throws.
 */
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
                new[] { "twice(21)", "var o = { a: [1, 'b'] }; JSON.stringify(o)", "(function inner() { throw new Error('boom'); })()", "twice(1) + ' after'",
                    "try { BlobStoreUtil.GetBase64FromFile('/no/such/file') } catch (e) { 'caught ' + e.message }" });
            Assert.Contains("loaded 4", output);
            Assert.Contains("file done", output);
            Assert.Contains("42", output);
            Assert.Contains("{\"a\":[1,\"b\"]}", output);
            Assert.Contains("Error: boom", output);
            // The name of the throwing function is expected in the error output.
            Assert.Contains("inner", output);
            Assert.Contains("2 after", output);
            // A native method's exception becomes a script error with its message.
            Assert.Contains("caught Could not find a part of the path '/no/such/file'", output);
        }
    }
}
