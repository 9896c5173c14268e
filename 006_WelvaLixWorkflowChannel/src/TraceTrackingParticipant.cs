/*
 * Writes each tracking record it receives to the trace as its instance id and text. For custom
 * records, one indented "key = value" line follows for each data item.
 */
using System;
using System.Activities.Tracking;
using System.Diagnostics;
using System.Linq;

namespace WelvaLix.WorkflowChannel
{
    /// <summary>Writes the tracking records that its profile selects to the trace.</summary>
    public class TraceTrackingParticipant : TrackingParticipant
    {
        protected override void Track(TrackingRecord record, TimeSpan timeout)
        {
            var custom = record as CustomTrackingRecord;
            Trace.TraceInformation("[{0}] {1}{2}", record.InstanceId, record,
                custom == null ? string.Empty : string.Concat(custom.Data.Select(kv => string.Format("\r\n  {0} = {1}", kv.Key, kv.Value))));
        }
    }
}
