// Example app for the start:
//   dotnet run --project Sdk.csproj -- ScriptEngineComponent/example/app.js
// Then type script lines; each result is printed. End the input (Ctrl+D) to quit.
// Logs go to the console and to files in <local app data>/IxsaRix; to send them to a log server
// too, add { type: 4, properties: { URL: "http://127.0.0.1:<port>/logs" } } to the persistors and
// activate 7 instead of 3.
// The logger is made first: a logger made later sets the file persistor back to its defaults.
var log = new LordevelJSFacade("app");
LordevelJSFacade.SetConfig({
    logFilterConfig: { logLevel: 1 },
    accumulatorConfig: { bytesLimit: 1, statementsLimit: 1 },
    persistors: [
        { type: 1, properties: { maxFileSize: 100000, maxNumberOfLogFiles: 5 } }
    ]
});
LordevelJSFacade.SetLogLevel(1);
LordevelJSFacade.ActivatePersistors(3);
log.LogInfo({ message: "app started" });
Debug.writeln("type of log: " + lordevel.type(log) + ", memory in use: " + lordevel.jsMemoryUsage());
LordevelJSFacade.Flush();
"app.js done";
