/*
 * Something that has a start time, which CollectorTimeline provides for collector data.
 */
using System;

namespace Seldevel.Common
{
    public interface IDateTimeRange
    {
        DateTime Start { get; }
    }
}
