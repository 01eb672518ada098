/*
 * Holds alert conditions, each tied to one collector and one host, and a log of engagements, with
 * each list under its own lock. CollectorTimeline calls NewSampleAsync for each new set. That
 * method gives every attached condition its host's latency and the set's time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlertLogs;
using Seldevel.Controller;

namespace Seldevel.Alerts
{
    /// <summary>
    /// Runs the conditions attached to a collector's hosts on each new sample set and logs every
    /// condition that becomes engaged.
    /// </summary>
    public class AlertSystem : IAlertSystem
    {
        private readonly List<AlertCondition> conditions = new List<AlertCondition>();
        private readonly List<AlertLogEntry> log = new List<AlertLogEntry>();

        public T AddCondition<T>(Collector collector, Category host) where T : AlertCondition, new()
        {
            T condition = new T { Collector = collector, Host = host };
            lock (this.conditions) this.conditions.Add(condition);
            return condition;
        }

        public Task<IEnumerable<AlertLogEntry>> GetAlertLogEntriesAsync()
        {
            // Returns a copy, so entries added later do not show up in it.
            lock (this.log) return Task.FromResult<IEnumerable<AlertLogEntry>>(this.log.ToArray());
        }

        internal async Task NewSampleAsync(Collector collector, c.SampleRecord record)
        {
            AlertCondition[] attached;
            // The matching conditions are copied out so that the awaits below run outside the
            // lock, as C# requires.
            lock (this.conditions) attached = this.conditions.Where(condition => condition.Collector == collector).ToArray();
            foreach (AlertCondition condition in attached)
            {
                d.ConditionState before = condition.CurrentConditionState;
                await condition.NewSampleAsync(record.GetLatency(condition.Host), record.GetDateTime());
                // Only the step into Engaged is logged, so a condition that was already Engaged
                // before this set adds no entry.
                if (before != d.ConditionState.Engaged && condition.CurrentConditionState == d.ConditionState.Engaged)
                {
                    lock (this.log) this.log.Add(new AlertLogEntry(collector.GetID(), condition, record.GetDateTime()));
                }
            }
        }
    }
}
