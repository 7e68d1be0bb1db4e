/*
 * Holds one Windows performance counter sample read through WMI and turns it into a cooked value
 * using the counter-type formulas. A sample is built either from values already read or from a
 * ManagementObject property plus its CounterType qualifier. Both paths choose the Sys100NS
 * timestamp and frequency for the 100-nanosecond types and the PerfTime pair for all others. After
 * SetMetric, CalculateCooked compares the sample with the previous stored sample of the same
 * metric and fills Cooked, using the timestamp difference and frequency for the rate and
 * percentage types. IsSupportedProperty filters out properties that cannot be cooked: non-numeric,
 * array and multi-timer ones.
 */
#region

using System;
using System.Management;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository.Data;
using TracerX;

#endregion

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMIPerfCounter
    {
        #region CounterType constants

        /*
        See Performance Counter Types for algorithms
        https://msdn.microsoft.com/en-us/library/windows/desktop/aa392397(v=vs.85).aspx

        PERF_ data constants from 
           https://msdn.microsoft.com/en-us/library/windows/desktop/aa370650(v=vs.85).aspx
        */

        public const uint PERF_COUNTER_RAWCOUNT_HEX = 0;
        public const uint PERF_COUNTER_LARGE_RAWCOUNT_HEX = 0x00000100;
        public const uint PERF_COUNTER_TEXT = 0x00000B00;
        public const uint PERF_COUNTER_RAWCOUNT = 0x00010000;
        public const uint PERF_COUNTER_LARGE_RAWCOUNT = 0x00010100;
        public const uint PERF_DOUBLE_RAW = 0x00012000;
        public const uint PERF_COUNTER_DELTA = 0x00400400;
        public const uint PERF_COUNTER_LARGE_DELTA = 0x00400500;
        public const uint PERF_SAMPLE_COUNTER = 0x00410400;
        public const uint PERF_COUNTER_QUEUELEN_TYPE = 0x00450400;
        public const uint PERF_COUNTER_LARGE_QUEUELEN_TYPE = 0x00450500;
        public const uint PERF_COUNTER_100NS_QUEUELEN_TYPE = 0x00550500;
        public const uint PERF_COUNTER_OBJ_TIME_QUEUELEN_TYPE = 0x00650500;
        public const uint PERF_COUNTER_COUNTER = 0x10410400;
        public const uint PERF_COUNTER_BULK_COUNT = 0x10410500;
        public const uint PERF_RAW_FRACTION = 0x20020400;
        public const uint PERF_AVERAGE_BULK2 = 0x20020500;
        public const uint PERF_COUNTER_TIMER = 0x20410500;
        public const uint PERF_PRECISION_SYSTEM_TIMER = 0x20470500;
        public const uint PERF_100NSEC_TIMER = 0x20510500;
        public const uint PERF_PRECISION_100NS_TIMER = 0x20570500;
        public const uint PERF_OBJ_TIME_TIMER = 0x20610500;
        public const uint PERF_PRECISION_OBJECT_TIMER = 0x20670500;
        public const uint PERF_SAMPLE_FRACTION = 0x20C20400;
        public const uint PERF_COUNTER_TIMER_INV = 0x21410500;
        public const uint PERF_100NSEC_TIMER_INV = 0x21510500;
        public const uint PERF_COUNTER_MULTI_TIMER = 0x22410500;
        public const uint PERF_100NSEC_MULTI_TIMER = 0x22510500;
        public const uint PERF_COUNTER_MULTI_TIMER_INV = 0x23410500;
        public const uint PERF_100NSEC_MULTI_TIMER_INV = 0x23510500;
        public const uint PERF_AVERAGE_TIMER = 0x30020400;
        public const uint PERF_ELAPSED_TIME = 0x30240500;
        public const uint PERF_COUNTER_NODATA = 0x40000200;
        public const uint PERF_AVERAGE_BULK = 0x40020500;
        public const uint PERF_SAMPLE_BASE = 0x40030401;
        public const uint PERF_AVERAGE_BASE = 0x40030402;
        public const uint PERF_RAW_BASE = 0x40030403;
        public const uint PERF_PRECISION_TIMESTAMP = 0x40030500;
        public const uint PERF_LARGE_RAW_BASE = 0x40030503;
        public const uint PERF_COUNTER_MULTI_BASE = 0x42030500;
        public const uint PERF_COUNTER_HISTOGRAM_TYPE = 0x80000000;

        #endregion

        public WMIPerfCounter()
        {
        }

        /// <summary>
        /// Builds a sample from values already read. countertype is compared as the full ulong when
        /// choosing the timestamp pair, but it is stored in Type as a uint.
        /// </summary>
        public WMIPerfCounter(ulong data, CimType cimtype, ulong countertype, ulong Timestamp_PerfTime,
                              ulong Frequency_PerfTime, ulong Timestamp_Sys100NS, ulong Frequency_Sys100NS)
        {
            Raw = data;
            Type = (uint)countertype;

            // Default to the Perf counter values
            Timestamp = Timestamp_PerfTime;
            Frequency = Frequency_PerfTime;

            // but if it's one of the formats that says to use Sys100NS instead...
            if (countertype == PERF_COUNTER_100NS_QUEUELEN_TYPE
                || countertype == PERF_100NSEC_TIMER
                || countertype == PERF_PRECISION_100NS_TIMER
                || countertype == PERF_100NSEC_TIMER_INV
                || countertype == PERF_100NSEC_MULTI_TIMER
                || countertype == PERF_100NSEC_MULTI_TIMER_INV)
            {
                Timestamp = Timestamp_Sys100NS;
                Frequency = Frequency_Sys100NS;
            }
        }

        /// <summary>
        /// Reads the property's value and CounterType qualifier from obj, then the matching
        /// timestamp and frequency properties of the same object. Raw stays 0 when
        /// IsSupportedProperty rejects the property, or when the value is not a ulong, uint or
        /// ushort.
        /// </summary>
        public WMIPerfCounter(ManagementObject obj, string propName)
        {
            PropertyData pd = obj.Properties[propName];

            //If pd was not supported we set raw value to default 0.
            if (IsSupportedProperty(pd))
            {
                if (pd.Value is ulong)
                {
                    Raw = (ulong)pd.Value;
                }
                else if (pd.Value is uint)
                {
                    Raw = (uint)pd.Value;
                }
                else if (pd.Value is ushort)
                {
                    Raw = (ushort)pd.Value;
                }
            }

            // The qualifier is matched in either of two spellings. If neither is present, Type
            // stays 0, which equals PERF_COUNTER_RAWCOUNT_HEX, so the sample uses the PerfTime
            // pair and CalculateCooked reports Raw as read.
            foreach (QualifierData q in pd.Qualifiers)
            {
                if (q.Name.CompareTo("CounterType") == 0 || q.Name.CompareTo("countertype") == 0)
                {
                    Type = uint.Parse(q.Value.ToString());
                }
            }

            string tsprop = "Timestamp_PerfTime";
            string fprop = "Frequency_PerfTime";

            switch (Type)
            {
                // If it's one of the formats that says to use Sys100NS, set these
                //   propnames accordingly
                case PERF_COUNTER_100NS_QUEUELEN_TYPE:
                case PERF_100NSEC_TIMER:
                case PERF_PRECISION_100NS_TIMER:
                case PERF_100NSEC_TIMER_INV:
                case PERF_100NSEC_MULTI_TIMER:
                case PERF_100NSEC_MULTI_TIMER_INV:
                    tsprop = "Timestamp_Sys100NS";
                    fprop = "Frequency_Sys100NS";
                    break;
            }

            // A missing property gives 0. A present value is unboxed as ulong, so it must be
            // stored as exactly that type.
            Timestamp = obj[tsprop] == null ? 0 : (ulong)obj[tsprop];
            Frequency = obj[fprop] == null ? 0 : (ulong)obj[fprop];
        }

        #region "Properties"

        public ulong Raw { get; private set; }
        public ulong Timestamp { get; private set; }
        public ulong Frequency { get; private set; }
        /// <summary>
        /// Defaults to 0, the value of PERF_COUNTER_RAWCOUNT_HEX, when no CounterType is supplied.
        /// </summary>
        public uint Type { get; private set; }
        /// <summary>
        /// Stays 0 until CalculateCooked computes it.
        /// </summary>
        public ulong Cooked { get; private set; }
        /// <summary>
        /// Set only by CalculateCooked, either after a successful computation or after the reset
        /// guard.
        /// </summary>
        public bool AlreadyCooked { get; private set; }

        public PerformanceMetric Metric { get; private set; }

        #endregion

        private static readonly Logger _logX = Logger.GetLogger("WMIPerfCounter");

        /// <summary>
        /// CalculateCooked compares this Metric with previous.Metric and leaves the sample uncooked
        /// unless they are equal, so this must be called before cooking.
        /// </summary>
        public void SetMetric(PerformanceMetric metric)
        {
            Metric = metric;
        }

        /// <summary>
        /// Returns this so calls can be chained. When previous is null or belongs to another
        /// metric, Cooked is left untouched and AlreadyCooked stays false, so the first sample of a
        /// metric gets no cooked value.
        /// </summary>
        public WMIPerfCounter CalculateCooked(RawPerformanceCounter previous)
        {
            double rawValue;

            // Once AlreadyCooked is set, any later call copies Raw into Cooked and returns without
            // looking at previous.
            if (AlreadyCooked)
            {
                Cooked = Raw;
                return this;
            }

            if (previous == null || Metric != previous.Metric)
            {
                return this;
            }

            // Ensure that previous value is less or equal than raw value, otherwise set cooked to 0.  
            // Use cooked to compensate for server resets
            if (Type != PERF_COUNTER_RAWCOUNT && Type != PERF_COUNTER_LARGE_RAWCOUNT && Type != PERF_COUNTER_RAWCOUNT_HEX
                && Type != PERF_COUNTER_LARGE_RAWCOUNT_HEX && Type != PERF_RAW_BASE && (previous.Value > Raw))
            {
                // Reached for any type other than the raw counts and PERF_RAW_BASE when
                // previous.Value exceeds Raw, for example after a counter reset. The sample is
                // marked cooked with value 0. Because of this guard, every delta computed below is
                // zero or positive.
                _logX.WarnFormat("Previous sample {0} is larger than our sample {1} - metric {2} instance ID {3}", previous.Value, Raw, Metric, previous.InstanceID);
                Cooked = 0;
                AlreadyCooked = true;
                return this;
            }

            double delta;
            double elapsed;

            // Elapsed time is the timestamp difference in ticks, and Frequency is ticks per
            // second.
            switch (Type)
            {
                // Instantaneous and base values are reported exactly as read.
                case PERF_COUNTER_RAWCOUNT_HEX:
                case PERF_COUNTER_LARGE_RAWCOUNT_HEX:
                case PERF_COUNTER_RAWCOUNT:
                case PERF_COUNTER_LARGE_RAWCOUNT:
                case PERF_SAMPLE_BASE:
                case PERF_AVERAGE_BASE:
                case PERF_RAW_BASE:
                case PERF_LARGE_RAW_BASE:
                    rawValue = Raw;
                    break;

                // Per-second rate. With Raw 1500, previous 1000, a timestamp gap of 20,000,000 and
                // Frequency 10,000,000, the elapsed time is 2 seconds and the rate is 250.
                case PERF_SAMPLE_COUNTER:
                case PERF_COUNTER_COUNTER:
                case PERF_COUNTER_BULK_COUNT:
                    delta = Raw - previous.Value;
                    elapsed = Timestamp - previous.Timestamp;
                    rawValue = delta / (elapsed / Frequency);
                    break;

                // Average per tick: the delta is divided by the raw tick difference, with no
                // Frequency scaling.
                case PERF_COUNTER_QUEUELEN_TYPE:
                case PERF_COUNTER_LARGE_QUEUELEN_TYPE:
                case PERF_COUNTER_100NS_QUEUELEN_TYPE:
                case PERF_COUNTER_OBJ_TIME_QUEUELEN_TYPE:
                case PERF_AVERAGE_BULK:
                    delta = Raw - previous.Value;
                    elapsed = Timestamp - previous.Timestamp;
                    rawValue = delta / elapsed;
                    break;

                // Plain difference between the two samples, independent of time.
                case PERF_COUNTER_DELTA:
                case PERF_COUNTER_LARGE_DELTA:
                    rawValue = Raw - previous.Value;
                    break;

                // Uses only this sample: Raw as a percentage of Timestamp. For example, Raw 25 and
                // Timestamp 200 give 12.5.
                case PERF_RAW_FRACTION:
                    rawValue = 100.0 * Raw / Timestamp;
                    break;

                // Share of elapsed time, as a percentage. A delta of 30 over an elapsed 60 gives
                // 50.
                case PERF_COUNTER_TIMER:
                case PERF_PRECISION_SYSTEM_TIMER:
                case PERF_100NSEC_TIMER:
                case PERF_PRECISION_100NS_TIMER:
                case PERF_OBJ_TIME_TIMER:
                case PERF_PRECISION_OBJECT_TIMER:
                case PERF_SAMPLE_FRACTION:
                    delta = Raw - previous.Value;
                    elapsed = Timestamp - previous.Timestamp;
                    rawValue = 100 * delta / elapsed;
                    break;

                // For example, a delta of 45 over an elapsed 60 gives 100 × (1 − 0.75) = 25.
                case PERF_COUNTER_TIMER_INV:
                    delta = Raw - previous.Value;
                    elapsed = Timestamp - previous.Timestamp;
                    // Inverted timer: the delta measures idle time, so busy is 100 minus the idle
                    // percentage. A negative result is clamped to zero before the cast below.
                    rawValue = 100 * (1 - delta / elapsed);

                    if (rawValue < 0)
                    {
                        rawValue = 0;
                    }
                    break;

                // Same formula as PERF_COUNTER_TIMER_INV, applied to the Sys100NS timestamp chosen
                // at construction.
                case PERF_100NSEC_TIMER_INV:
                    delta = Raw - previous.Value;
                    elapsed = Timestamp - previous.Timestamp;
                    rawValue = 100 * (1 - delta / elapsed);

                    // By definition, this counter cannot calculate a negative value.
                    if (rawValue < 0)
                    {
                        rawValue = 0;
                    }
                    break;

                // These types log a warning and cook to 0. IsSupportedProperty also rejects them
                // when reading properties.
                case PERF_COUNTER_MULTI_TIMER:
                case PERF_100NSEC_MULTI_TIMER:
                case PERF_COUNTER_MULTI_TIMER_INV:
                case PERF_100NSEC_MULTI_TIMER_INV:
                    _logX.WarnFormat("We don't support multi-timer values when cooking raw WMI performance counters.");
                    rawValue = 0;
                    break;

                // The delta is divided by Frequency and then by the tick difference.
                case PERF_AVERAGE_TIMER:
                    delta = Raw - previous.Value;
                    elapsed = Timestamp - previous.Timestamp;
                    rawValue = delta / Frequency / elapsed;
                    break;

                // Age since the start time held in Raw. Timestamp 50,000,000, Raw 20,000,000 and
                // Frequency 10,000,000 give 3 seconds; the previous value is not used.
                case PERF_ELAPSED_TIME:
                    rawValue = ((double)Timestamp - Raw) / Frequency;
                    break;

                // Any other type, such as PERF_COUNTER_TEXT, PERF_DOUBLE_RAW or
                // PERF_COUNTER_HISTOGRAM_TYPE, throws.
                default:
                    throw new Exception("Unknown WMI CounterType: " + Type);
            }

            AlreadyCooked = true;
            // Rounds half away from zero, so 2.5 becomes 3, before converting to ulong.
            Cooked = (ulong)Math.Round(rawValue, MidpointRounding.AwayFromZero);

            return this;
        }

        // Skips binary and array properties, unsupported CounterTypes.
        public static bool IsSupportedProperty(PropertyData pd)
        {
            switch (pd.Type)
            {
                case CimType.Object:
                case CimType.Boolean:
                case CimType.Char16:
                case CimType.DateTime:
                case CimType.None:
                case CimType.Reference:
                case CimType.String:
                    return false;
            }

            if (pd.IsArray)
            {
                return false;
            }

            // A property with no CounterType qualifier is treated as PERF_COUNTER_COUNTER and so
            // is accepted. Only the exact "CounterType" spelling is matched here, while the
            // constructor also accepts the lowercase one.
            uint ctr_type = PERF_COUNTER_COUNTER;

            foreach (QualifierData q in pd.Qualifiers)
            {
                if (q.Name.CompareTo("CounterType") == 0)
                {
                    ctr_type = uint.Parse(q.Value.ToString());
                    break;
                }
            }

            switch (ctr_type)
            {
                case PERF_COUNTER_MULTI_TIMER:
                case PERF_100NSEC_MULTI_TIMER:
                case PERF_COUNTER_MULTI_TIMER_INV:
                case PERF_100NSEC_MULTI_TIMER_INV:
                    return false;
            }

            return true;
        }
    }
}
