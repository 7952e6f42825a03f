using System;
using System.Collections.Generic;
using System.ComponentModel ;
using NQueue.Entities;

namespace NQueue.BusinessServices.Scheduling.ScheduleProcessors
{
    /// <summary>
    /// This particular Schedule Processor is used to process schedule types that
    /// are defined to perform work once every week, either on a particular day of the week
    /// or every N weeks.
    /// </summary>
    public class WeeklyScheduleProcessor : ScheduleProcessor
    {
      /// <summary>
      /// This structure describes a class that instructs how this particular
      /// <c>WeeklyScheduleProcessor</c> is processing a schedule.
      /// </summary>
      public class WeeklyScheduleProcessorParameters
      {
        /// <summary>
        /// Allows selection of either variant of weekly recurrance schedule for a <c>JobInstanceSchedule</c>.
        /// </summary>
        public enum WeeklyVariant
        {
          /// <summary>
          /// DayOfWeek is value 0, so parameters that never set WeeklyProcessVariant default to it.
          /// </summary>
          DayOfWeek ,
          EveryNWeeks
        }
        
        private WeeklyVariant  _weeklyProcessVariant ;
        /// <summary>
        /// Defaults to 0 when unset; see the EveryNWeeks branch for its effect.
        /// </summary>
        private int _everyNWeeksValue ;
        /// <summary>
        /// Null when unset. The DayOfWeek branch iterates it without a null check, so it throws
        /// there.
        /// </summary>
        private DayOfWeek[] _daysToProcess ;
        private DateTime _startDateAndTime ;

        /// <summary>
        /// This mandatory property tells the processor what variant this event is.
        /// </summary>
        [Description("The variant of weekly schedule this schedule instance is")]
        public WeeklyVariant WeeklyProcessVariant 
        {
          get { return _weeklyProcessVariant  ; }
          set {_weeklyProcessVariant = value ; }
        }

        /// <summary>
        /// This numerical property (greater than zero) is used to define the number of 
        /// weeks to wait before running another instance of the job automatically.
        /// Should the number of weeks progress to be more than one, another instance
        /// of the job will automatically be instantiated and queued for processing.
        /// </summary>
        [Description("If WeeklyProcessVariant is set to EveryNWeeks, this gives the value of n")]
        public int  EveryNWeeksValue 
        {
          get { return _everyNWeeksValue  ; }
          set {_everyNWeeksValue = value ; }
        }

        /// <summary>
        /// This property is used only when <c>WeeklyVariant</c> is set to <c>WeekVariant.DayOfWeek</c>.
        /// A schedule will run only on the days that are defined in this property.
        /// </summary>
        [Description("If WeeklyProcessVariant is set to DayOfWeek, the job will run on every specified day of the week")]
        public DayOfWeek[] DaysToProcess 
        { 
         get { return _daysToProcess ; } 
         set {_daysToProcess = value ; }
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
      /// No-parameter constructor for the <c>WeeklyScheduleProcessor</c>
      /// </summary>
      public WeeklyScheduleProcessor() : base()
        {}

      /// <summary>
      /// A parameterised constructor for the <c>WeeklyScheduleProcessor</c>.
      /// </summary>
      /// <param name="scheduleTypeID">The identifier of the Schedule Type that will be
      /// processed by this processor</param>
      /// <param name="hostInstanceID">The identifier of the host instance this instance of
      /// the processor is operating on. </param>
      public WeeklyScheduleProcessor(int scheduleTypeID, int hostInstanceID) : base(scheduleTypeID, hostInstanceID)
      {}

     /// <summary>
     /// Returns a <c>Type</c> object containing the <c>Type</c> of the a class
     /// <c>WeeklyScheduleProcessor.WeeklyScheduleProcessorParameters</c>.
     /// This Schedule Processor class expects that each schedule will contain a serialised XML version of a <c>WeeklyScheduleProcessor.WeeklyScheduleProcessorParameters</c>
     /// instance.
     /// </summary>
      public override Type ParametersType
      {
       get 
        {
          return typeof(WeeklyScheduleProcessorParameters) ;
        }
      }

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

        // A calendar-date difference, as in the daily processor. Any run earlier today is NotDue,
        // a run yesterday is DueNow, and a run two or more days back is OverDue.
        double daysSinceLastRun = DateTime.Now.Date.Subtract(lastRunDateTime.Value.Date).TotalDays;

        if (daysSinceLastRun < 1 )
        {
          return ScheduleProcessingDueResults.NotDue ;
        }

        if (daysSinceLastRun >= 2)
        {
          return ScheduleProcessingDueResults.OverDue ;
        }

        return ScheduleProcessingDueResults.DueNow ;
      }
        
      /// <summary>
      /// This method returns a date value indicating the next schedule of this type
      /// should be run which is tomorrow.
      /// </summary>
      public override DateTime GetIndicativeNextRunDateTime()
      {
        // Midnight at the start of tomorrow, even though the schedules are weekly.
        return DateTime.Now.Date.AddDays(1) ;
      }
      
      /// <summary>
      /// This method handles the creation of <c>WorkItemToEnqueue</c> objects for
      /// each job instance schedule for any weekly recurring schedule.
      /// </summary>
      /// <param name="schedule">The <c>JobInstanceSchedule</c> object being processed.</param>
      /// <param name="scheduleParametersObject">The properties that fully describe the schedule.</param>
      /// <returns>A generic list of work items that are due for processing at a point
      /// in time.</returns>
      protected override List<WorkItemToEnqueue> ExecuteConcreteInstanceScheduleProcessing(JobInstanceSchedule schedule, object scheduleParametersObject)
      {
        // The cast throws InvalidCastException for other parameter types.
        WeeklyScheduleProcessorParameters scheduleParameters = (WeeklyScheduleProcessorParameters) scheduleParametersObject ;
       
        // The guard below allows only one item per calendar day for either variant, because a last
        // run dated today skips everything.
        List<WorkItemToEnqueue> itemsToEnqueue = new List<WorkItemToEnqueue>() ;
        
        // guard condition
        if ( (schedule.InstanceScheduleLastRun.HasValue == false) ||  
                  (schedule.InstanceScheduleLastRun.Value.Date < DateTime.Now.Date ))
        {          
          // deal with this schedule
          if (scheduleParameters.StartDateAndTime.Date <= DateTime.Now)
          {
            // Reached only when the start date is today or earlier; the start's time of day is
            // ignored.
            switch (scheduleParameters.WeeklyProcessVariant)
            {
              case WeeklyScheduleProcessorParameters.WeeklyVariant.DayOfWeek:
                // An empty array never enqueues. A day listed twice calls EnqueueItemForToday
                // twice for the same schedule on that day.
                foreach (DayOfWeek dayOfWeekToRun in scheduleParameters.DaysToProcess )
                {
                  // Compared with this machine's local day of week.
                  if (dayOfWeekToRun == DateTime.Now.DayOfWeek)
                  {         
                    EnqueueItemForToday(schedule , scheduleParameters.StartDateAndTime , itemsToEnqueue ) ;
                  }
                
                }
                break;

              // Elapsed time uses full timestamps. With EveryNWeeksValue = 2, the item is due 14
              // days after the last run, to the minute. A value of 0 or less makes it due every
              // day, still limited to once a day by the guard.
              case WeeklyScheduleProcessorParameters.WeeklyVariant.EveryNWeeks:
                // The guard already admits a never-run schedule. This check is still needed so
                // that the next branch never reads Value of a null last run.
                if (!schedule.InstanceScheduleLastRun.HasValue )
                {
                  // OK to run it now
                  EnqueueItemForToday(schedule , scheduleParameters.StartDateAndTime , itemsToEnqueue ) ;
                }
                else if (DateTime.Now.Subtract(schedule.InstanceScheduleLastRun.Value).TotalDays 
                                    >= scheduleParameters.EveryNWeeksValue * 7 )
                {
                  // enough weeks have passed since the last run
                  EnqueueItemForToday(schedule , scheduleParameters.StartDateAndTime , itemsToEnqueue ) ;
                }
                break;

              // A variant without a case throws instead of returning an empty list.
              default:
                throw new InvalidOperationException("no code path authored for WeeklyProcessVariant: " + scheduleParameters.WeeklyProcessVariant ) ;
              }
              
            }          
        }

       // Empty when the guard, the start date or the variant rules exclude today.
       return itemsToEnqueue;
      }  							
  }
}
