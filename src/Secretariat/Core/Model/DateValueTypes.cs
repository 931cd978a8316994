/*
 * Seven value subtypes for date data, with Default as value 0.
 */
namespace Secretariat.Core.Model
{
    public enum DateValueTypes
    { 
        Default,
        List,
        DatePicker,
        DateRange,
        Timespan,
        Stopwatch,
        Alarm
    }
}
