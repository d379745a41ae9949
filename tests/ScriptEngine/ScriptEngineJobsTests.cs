/*
 * Checks that lordevel.type, mapped over one value of each kind, gives the expected names,
 * including the class name of a facade instance.
 */
using Xunit;

namespace Sdk.Tests
{
    public class ScriptEngineJobsTests
    {
        [Fact]
        public void LordevelTypeAnswersScripts()
        {
            string output = ScriptRunner.Run("var facade = new LordevelJSFacade('types');", new[]
            {
                "[1, 's', [], null, undefined, true, function () {}, {}, new Error('e'), facade].map(lordevel.type).join()",
            });
            Assert.Contains("number,string,array,null,undefined,boolean,function,object,error,LordevelJSFacade", output);
        }
    }
}
