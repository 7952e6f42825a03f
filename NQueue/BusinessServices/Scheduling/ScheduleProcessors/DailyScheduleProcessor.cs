using System;
using System.Collections.Generic;
using NQueue.Entities;

namespace NQueue.BusinessServices.Scheduling.ScheduleProcessors
{
  /// <summary>
  /// This particular Schedule Processor is used to process schedule types that
  /// are defined to perform work once every day, which could be every day
  /// or specific kind of day (e.g. only weedays).
  /// </summary>
  public class DailyScheduleProcessor : ScheduleProcessor
  {
     
    /// <summary>
    /// No-parameter constructor for the <c>DailyScheduleProcessor</c>
    /// </summary>
    public DailyScheduleProcessor() : base()
        {}

    /// <summary>
    /// A parameterised constructor for the <c>DailyScheduleProcessor</c>.
    /// </summary>
    /// <param name="scheduleTypeID">The identifier of the Schedule Type that will be
    /// processed by this processor</param>
    /// <param name="hostInstanceID">The identifier of the host instance this instance of
    /// the processor is operating on. </param>
    public DailyScheduleProcessor(int scheduleTypeID, int hostInstanceID) : base(scheduleTypeID, hostInstanceID)
    {}


    /// <summary>
    /// This method returns a <c>ScheduleProcessingDueResults</c> enumeration value indicating
    /// whether the schedule type that this Schedule Processor is working on should be processed now.
    /// If the schedule has never been processed, it should be run at this time.  If it is
    /// two days overdue, it will be run immediately.  If its less than a day overdue, it will not
    /// be run at all.
    /// </summary>
    /// <param name="lastRunDateTime">The date / time the schedule type was last processed.</param>
    /// <param name="anticipatedNextRunDateTime">The value here is ignored; the calculation of when the
    /// schedule should be run is determined from <c>lastRunDateTime</c></param>
    public override ScheduleProcessingDueResults IsScheduleTypeDue(DateTime? lastRunDateTime, DateTime? anticipatedNextRunDateTime)
    {
      if (!lastRunDateTime.HasValue)
      {
        // never been processed
        return ScheduleProcessingDueResults.DueNow ;
      }

      // Subtracts calendar dates, so the time of day is ignored. A last run at 23:59 yesterday
      // gives 1 at 00:01 today and is DueNow, while any run earlier today gives 0 and is NotDue.
      double daysSinceLastRun = DateTime.Now.Date.Subtract(lastRunDateTime.Value.Date).TotalDays;

      if (daysSinceLastRun < 1 )
      {
        return ScheduleProcessingDueResults.NotDue ;
      }
      
      // Two or more calendar days since the last run counts as overdue.
      if (daysSinceLastRun >= 2)
      {
        return ScheduleProcessingDueResults.OverDue ;
      }

      return ScheduleProcessingDueResults.DueNow ;
    }
   
    /// <summary>
     /// Returns a <c>Type</c> object containing the <c>Type</c> of the a class
     /// <c>DailyScheduleProcessorParameters</c>.
     /// This Schedule Processor class expects that each schedule will contain a serialised XML version of a <c>DailyScheduleProcessorParameters</c>
     /// instance.
    /// </summary>
    public override Type ParametersType
    {
      get 
      {
        return typeof(DailyScheduleProcessorParameters);

      }
    }

    

    /// <summary>
    /// This method handles the creation of <c>WorkItemToEnqueue</c> objects for
    /// each job instance schedule for any recurring daily schedule.
    /// </summary>
    /// <param name="schedule">The <c>JobInstanceSchedule</c> object being processed.</param>
    /// <param name="scheduleParametersObject">The properties that fully describe the schedule.</param>
    /// <returns>A generic list of work items that are due for processing at a point
    /// in time.</returns>
    protected override List<WorkItemToEnqueue> ExecuteConcreteInstanceScheduleProcessing(JobInstanceSchedule schedule , object scheduleParametersObject )
    {
        // The cast throws InvalidCastException if the schedule's parameters are not
        // DailyScheduleProcessorParameters.
        DailyScheduleProcessorParameters scheduleParameters = (DailyScheduleProcessorParameters) scheduleParametersObject ;
       
        List<WorkItemToEnqueue> itemsToEnqueue = new List<WorkItemToEnqueue>() ;

        switch (scheduleParameters.DailyProcessVariant )
        {
          // The start gate uses only the start date, which is midnight, so a start of 18:00 today
          // already passes at 09:00 today. Only one item per calendar day is enqueued, because a
          // last run dated today blocks the enqueue.
          case DailyScheduleProcessorParameters.DayVariant.EveryDay :            
            // deal with this schedule      
            if (scheduleParameters.StartDateAndTime.Date <= DateTime.Now)
            {
              // not been run at all - run it now.
              if ( (!schedule.InstanceScheduleLastRun.HasValue) ||  
                  (schedule.InstanceScheduleLastRun.Value.Date < DateTime.Now.Date ))
              {
                // enqueue this item                
                EnqueueItemForToday(schedule, scheduleParameters.StartDateAndTime , itemsToEnqueue  ) ;
              }
              // else it's already been scheduled today - no need to do anything - even if its missed.
            }
            break;

          case DailyScheduleProcessorParameters.DayVariant.EveryWeekDay :            
            if (scheduleParameters.StartDateAndTime.Date <= DateTime.Now)
            {
              // Saturday and Sunday are skipped.
              if (IsWeekDay(DateTime.Now.DayOfWeek))
              {
                // enqueue this item                
                EnqueueItemForToday(schedule, scheduleParameters.StartDateAndTime , itemsToEnqueue  ) ;
              }
            }
            break;

          case DailyScheduleProcessorParameters.DayVariant.EveryNDays :            
            // Elapsed time uses full timestamps, not dates. With N = 2 and a last run at 09:00,
            // the item is not due until 09:00 two days later, not at midnight.
            if (scheduleParameters.StartDateAndTime.Date <= DateTime.Now)
            {
              // a schedule that has never run is due now
              if ( !schedule.InstanceScheduleLastRun.HasValue || DateTime.Now.Subtract(schedule.InstanceScheduleLastRun.Value).TotalDays >= 
                                      scheduleParameters.EveryNDaysFrequency ) 
              {
                // enqueue this item                
                EnqueueItemForToday(schedule, scheduleParameters.StartDateAndTime , itemsToEnqueue  ) ;
              }
            }
            break;

          // A variant value with no case fails loudly instead of returning an empty list.
          default:
            throw new InvalidOperationException("no code path authored for DailyProcessVariant: " + scheduleParameters.DailyProcessVariant ) ;
        }

        return itemsToEnqueue;
    }
      

    /// <summary>
    /// Based on the past day of the week.
    /// </summary>
    /// <param name="dayOfWeek">Original .Net day of week enumeration.</param>
    /// <returns><c>true</c> if the day is Monday to Friday, <c>false</c> otherwise.</returns>
      private bool IsWeekDay(DayOfWeek dayOfWeek)
      {
        // Only Saturday and Sunday are excluded; every other DayOfWeek value returns true.
        switch (dayOfWeek )
        {
          case DayOfWeek.Sunday :
          case DayOfWeek.Saturday :
            return false ;                       
        }

     return true ;
      }

    /// <summary>
    /// This method returns a date value indicating the next schedule of this type
    /// should be run the next day.
    /// </summary>
      public override DateTime GetIndicativeNextRunDateTime()
      {
        // Midnight at the start of tomorrow, local time.
        return DateTime.Now.Date.AddDays(1) ;
      }

  }
}
