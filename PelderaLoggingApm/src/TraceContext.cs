/*
 * Holds serialized trace data that lets another process continue a trace.
 */
namespace Peldera.Logging.Apm;

public class TraceContext
{
    public string TraceData;
        
    public TraceContext(string outgoingTraceData)
    {
        TraceData = outgoingTraceData;
    }
}
