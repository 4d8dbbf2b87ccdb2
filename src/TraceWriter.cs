/*
 * Writes messages to the trace output under a fixed category.
 */
using System.Diagnostics;

internal sealed class TraceWriter {
    private void Log(string aMsg) {
        Trace.WriteLine(aMsg, "Carbon Footprint");
    }
}
