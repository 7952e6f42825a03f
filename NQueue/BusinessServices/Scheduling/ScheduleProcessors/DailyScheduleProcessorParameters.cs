using System;
using System.ComponentModel;

namespace NQueue.BusinessServices.Scheduling.ScheduleProcessors
{
  /// <summary>
  /// This class describes how a <c>DailyScheduleProcessor</c> is processing a schedule.
  /// </summary>
  public class DailyScheduleProcessorParameters
  {
    /// <summary>
    /// Allows selection of the variant of daily recurring schedule for a <c>JobInstanceSchedule</c>.
    /// </summary>
    public enum DayVariant
    {
      /// <summary>
      /// The Description text is for whatever reads DescriptionAttribute; the member names and
      /// order carry the meaning.
      /// </summary>
      [Description("Every day")]
      EveryDay ,
      [Description("Every week day")]
      EveryWeekDay ,
      [Description("Every n days")]
      EveryNDays
    }

    /// <summary>
    /// If this class travels through XmlSerializer, each field needs its public get/set property to
    /// survive a round trip.
    /// </summary>
    private DayVariant _dailyProcessVariant ;
    /// <summary>
    /// Read only for EveryNDays; it stays 0 unless it is set.
    /// </summary>
    private int _everyNDaysFrequency ;
    /// <summary>
    /// The date part and the time of day are used separately, for example the start gate on the
    /// date and the enqueue time from the time of day.
    /// </summary>
    private DateTime _startDateAndTime ;

    /// <summary>
    /// This mandatory property tells the processor what variant this schedule is.
    /// </summary>
    [Description("The variant of daily schedule this schedule is")]
    public DayVariant DailyProcessVariant
    {
      get { return _dailyProcessVariant ; }
      set { _dailyProcessVariant = value ; }
    }

    /// <summary>
    /// The number of days between runs when the variant is <c>DayVariant.EveryNDays</c>.
    /// </summary>
    [Description("If the DayVariant is set to every N days, this describes the number of days")]
    public int EveryNDaysFrequency
    {
      get { return _everyNDaysFrequency ; }
      set { _everyNDaysFrequency = value ; }
    }

    /// <summary>
    /// The date before which processing should not start, and the time of day at which
    /// processing should occur.
    /// </summary>
    [Description("Date before which processing should not start.  Time of the day processing should occur")]
    public DateTime StartDateAndTime
    {
      get { return _startDateAndTime ; }
      set { _startDateAndTime = value ; }
    }
  }
}
