using System;
using System.Collections.Generic;
using NQueue.Entities;
using System.ComponentModel;

namespace NQueue.BusinessServices.Scheduling.ScheduleProcessors
{    
    /// <summary>
    /// This particular Schedule Processor is used to process schedule types that
    /// are defined to perform work once every couple of minutes.
    /// </summary>
  public class MinutelyScheduleProcessor : ScheduleProcessor
  {
    /// <summary>
    /// This struct describes class that contains for a job instance, the interval between
    /// each job running and when in the future processing of this data structure should
    /// begin.
    /// </summary>
    public class MinutelyScheduleParameters
    {
      /// <summary>
      /// Unset values default to zero minutes and DateTime.MinValue. With those defaults, every
      /// processing pass finds the schedule due.
      /// </summary>
      private int _everyNMinutes;
      private DateTime _startDateAndTime ;
      
      /// <summary>
      /// Each work item is to be run every N minutes.
      /// </summary>
      [Description("This schedule should run every n'th minute")]
      public int EveryNMinutes
      {
        get {return _everyNMinutes ; }
        set { _everyNMinutes= value ; }
      }

      /// <summary>
      /// A <c>DateAndTime </c> giving a point of time in the future at which the parent
      /// work items should start being processed.
      /// </summary>
      [Description("Date and time before which processing should not start.")]
      public DateTime StartDateAndTime
      {
        get {return _startDateAndTime ;}
        set { _startDateAndTime= value ;}
      }
    }

    /// <summary>
    /// No parameter constructor for the <c>MinutelyScheduleProcessor</c>.
    /// </summary>
    public MinutelyScheduleProcessor() : base() {}

    /// <summary>
    /// A parameterised constructor for the <c>MinutelyScheduleProcessor</c>.
    /// </summary>
    /// <param name="scheduleTypeID">The identifier of the Schedule Type that will be
    /// processed by this processor.</param>
    /// <param name="hostInstanceID">The identifier of the host instance this instance of
    /// the processor is operating on.</param>
    public MinutelyScheduleProcessor(int scheduleTypeID, int hostInstanceID) : base(scheduleTypeID, hostInstanceID) {}

   /// <summary>
   /// Returns a <c>Type</c> object containing the <c>Type</c> of the a class that has
   /// two properties, one that tells the number of minutes or the frequency 
   /// a matched job instance should be run and a date and time to start processing.
   /// This Schedule Processor class expects that each schedule will contain a serialised XML version of a <c>MinutelyScheduleParameter</c>
   /// instance.
   /// </summary>
    public override Type ParametersType
    {
      get
      {
        return typeof(MinutelyScheduleParameters);
      }
    }

   /// <summary>
   /// This method returns a <c>ScheduleProcessingDueResults</c> enumeration value indicating
   /// whether the schedule type that this Schedule Processor is working on should be processed now.
   /// If the schedule has never been processed, it should be run at this time.  If more than
   /// three minutes have passed since the last run, it is overdue and will be run immediately.
   /// If less than a minute has passed since the last run, it will not be run at all.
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

      // Uses full timestamps, so minutes are fractional. For example, 0.9 minutes is NotDue,
      // exactly 3 is still DueNow, and 3.01 is OverDue.
      double minutesSinceLastRun = DateTime.Now.Subtract(lastRunDateTime.Value).TotalMinutes ;
      
      if (minutesSinceLastRun < 1 )
      {
        return ScheduleProcessingDueResults.NotDue ;
      }

      // Strictly greater than 3, unlike the daily check, which uses >= 2.
      if (minutesSinceLastRun > 3 )
      {
        return ScheduleProcessingDueResults.OverDue ;
      }

      return ScheduleProcessingDueResults.DueNow ;
    }


   /// <summary>
   /// This method returns a date value indicating the next schedule of this type
   /// should be run.  
   /// </summary>
    public override DateTime GetIndicativeNextRunDateTime()
    {
       // One minute from now, local time, not rounded to the minute.
       return DateTime.Now.AddMinutes(1) ;
    }


    /// <summary>
    /// This method handles the creation of <c>WorkItemToEnqueue</c> objects for
    /// each job instance schedule.
    /// </summary>
    /// <param name="schedule">The <c>JobInstanceSchedule</c> object being processed.</param>
    /// <param name="scheduleParametersObject">The properties that fully describe the schedule.</param>
    /// <returns>A generic list of work items that are due for processing at a point
    /// in time.</returns>
    protected override List<WorkItemToEnqueue> ExecuteConcreteInstanceScheduleProcessing(JobInstanceSchedule schedule, object scheduleParametersObject)
    {
      // The cast throws InvalidCastException if the parameters are another type.
      MinutelyScheduleParameters scheduleParameters = (MinutelyScheduleParameters) scheduleParametersObject ;
       
      // Unlike the daily and weekly processors, the start gate compares the full start time. The
      // item is also added here directly with the current time, and
      // JobInstanceScheduleWasJustProcessed is set here. With N = 5 and a last run at 10:00:30,
      // the next item is due from 10:05:30.
      List<WorkItemToEnqueue> itemsToEnqueue = new List<WorkItemToEnqueue>() ;            

      // deal with this schedule         
      if (scheduleParameters.StartDateAndTime <= DateTime.Now)
      {               
        // a schedule that has never run is due now
        if (!schedule.InstanceScheduleLastRun.HasValue || DateTime.Now.Subtract(schedule.InstanceScheduleLastRun.Value).TotalMinutes >=
                       scheduleParameters.EveryNMinutes)
        {
          // enqueue it for now
          itemsToEnqueue.Add(new WorkItemToEnqueue(schedule.JobInstanceID,
                               DateTime.Now )) ;
          
          // mark that the schedule has now been processed
          schedule.JobInstanceScheduleWasJustProcessed = true ;
        }
      }

     // Empty when the start time is still ahead or fewer than EveryNMinutes have passed.
     return itemsToEnqueue;
	  }   											  	  
  }
}
