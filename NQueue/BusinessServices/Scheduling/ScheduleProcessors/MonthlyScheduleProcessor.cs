using System;
using System.Collections.Generic;
using NQueue.Entities ;
using System.ComponentModel;

namespace NQueue.BusinessServices.Scheduling.ScheduleProcessors
{
    /// <summary>
    /// This particular Schedule Processor is used to process schedule types that
    /// are defined to perform work once every N MONTHS, on specific days of the month, 
    /// the first day of the month, or the last day of the month.
    /// </summary>
    public class MonthlyScheduleProcessor : ScheduleProcessor
    {
      /// <summary>
      /// This structure describes a class that instructs how this particular
      /// <c>MonthlyScheduleProcessor</c> is processing a schedule.
      /// </summary>
      public class MonthlyScheduleProcessorParameters
      {
        /// <summary>
        /// Allows selection of any of the four variants of monthly recurring schedule for a <c>JobInstanceSchedule</c>.
        /// </summary>
        public enum MonthlyVariant
        {
          /// <summary>
          /// XmlSerializer writes enum members by name, so renaming a member stops stored
          /// parameters that use the old name from deserialising.
          /// </summary>
          DayOfMonth ,
          EveryNMonths ,
          FirstDayOfMonth ,
          LastDayOfMonth 
        }

        private MonthlyVariant  _monthlyProcessVariant ;
        private int _everyNMonthsValue ;
        /// <summary>
        /// Null is allowed here, but the DayOfMonth variant enumerates it, so it must be non-null
        /// for that variant.
        /// </summary>
        private int[] _daysToProcess ;
        /// <summary>
        /// Its date gates the first run, and its time of day becomes the enqueue time on each run.
        /// </summary>
        private DateTime _startDateAndTime ;

        /// <summary>
        /// This mandatory property tells the processor what variant this event is.
        /// </summary>
        [Description("The variant of monthly schedule this schedule instance is")]
        public MonthlyVariant MonthlyProcessVariant 
        {
          get { return _monthlyProcessVariant  ; }
          set {_monthlyProcessVariant = value ; }
        }

        /// <summary>
        /// This numerical property (greater than zero) is used to define the number of 
        /// months to wait before running another instance of the job automatically.
        /// Should the number of months progress to be more than one, another instance
        /// of the job will automatically be instantiated and queued for processing.
        /// </summary>
        [Description("If MonthlyProcessVariant is set to EveryNMonths, this gives the value of n")]
        public int  EveryNMonthsValue 
        {
          get { return _everyNMonthsValue  ; }
          set {_everyNMonthsValue = value ; }
        }

        /// <summary>
        /// This property is used only when <c>MonthlyVariant</c> is set to <c>MonthVariant.DayOfMonth</c>.
        /// This variant of the monthly schedule will run on the days defined in this array every month.
        /// While this could be a problem in February, e it is up to you to decide if you want to place
        /// a day of a month value in the array that is not in all months.  The processor will always pass
        /// this variant in February; and in smaller months records will have no chance of running
        /// on those days.  For example, defining a schedule to run on the 30th day of the month will fail
        /// in February and on the 31st day in February, April, June, September and November.
        /// </summary>
        [Description("If MonthlyProcessVariant is set to DayOfMonth, the job will run on every specified day of the month.  If a month doesn't have a day (e.g. 31 in February) it will never run")]
        public int[] DaysToProcess 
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
      /// No-parameter constructor for the <c>MonthlyScheduleProcessor</c>.
      /// </summary>
      public MonthlyScheduleProcessor() : base() {}
      
      /// <summary>
      ///  A parameterised constructor for the <c>MonthlyScheduleProcessor</c>.
      /// </summary>
      /// <param name="scheduleTypeID">The identifier of the Schedule Type that will be
      /// processed by this processor.</param>
      /// <param name="hostInstanceID">The identifier of the host instance this instance of
      /// the processor is operating on.</param>
      public MonthlyScheduleProcessor(int scheduleTypeID, int hostInstanceID) : base(scheduleTypeID, hostInstanceID) {}

      /// <summary>
      /// Returns a <c>Type</c> object containing the <c>Type</c> of the a class
      /// <c>MonthlyScheduleProcessorParameters</c>.
      /// This Schedule Processor class expects that each schedule will contain a serialised XML version of a <c>MonthlyScheduleProcessorParameters</c>
      /// instance.
      /// </summary>
      public override Type ParametersType
      {
        get
        {
          // This is the type handed to XmlSerializer, so it must stay public with a public
          // parameterless constructor and public read/write properties.
          return typeof(MonthlyScheduleProcessorParameters);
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

        // Both sides are truncated to dates, so the result is a whole number of calendar days: a
        // last run at 23:59 yesterday gives 1 at 00:01 today.
        double daysSinceLastRun = DateTime.Now.Date.Subtract(lastRunDateTime.Value.Date).TotalDays;

        // A run earlier today gives 0.
        if (daysSinceLastRun < 1 )
        {
          return ScheduleProcessingDueResults.NotDue ;
        }

        // Two or more calendar days since the last run, for example a last run three days ago,
        // gives 3.
        if (daysSinceLastRun >= 2)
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
        // Midnight tomorrow matches the whole-day granularity used by IsScheduleTypeDue.
        return DateTime.Now.Date.AddDays(1) ;
      }

      /// <summary>
      /// This method handles the creation of <c>WorkItemToEnqueue</c> objects for
      /// each job instance schedule for any monthly recurring schedule.
      /// </summary>
      /// <param name="schedule">The <c>JobInstanceSchedule</c> object being processed.</param>
      /// <param name="scheduleParametersObject">The properties that fully describe the schedule.</param>
      /// <returns>A generic list of work items that are due for processing at a point
      /// in time.</returns>
      protected override List<WorkItemToEnqueue> ExecuteConcreteInstanceScheduleProcessing(JobInstanceSchedule schedule, object scheduleParametersObject)
      {
        // A parameters object of any other type throws InvalidCastException here, which aborts the
        // whole schedule type run.
        MonthlyScheduleProcessorParameters scheduleParameters = (MonthlyScheduleProcessorParameters) scheduleParametersObject ;
       
        // The list stays empty unless the schedule has never run or last ran before today, so each
        // schedule enqueues at most once per calendar day.
        List<WorkItemToEnqueue> itemsToEnqueue = new List<WorkItemToEnqueue>() ;
        
        // guard condition
        if ( (schedule.InstanceScheduleLastRun.HasValue == false) ||  
                  (schedule.InstanceScheduleLastRun.Value.Date < DateTime.Now.Date ))
        {          
          // deal with this schedule
          if (scheduleParameters.StartDateAndTime.Date <= DateTime.Now)
          {
            // This point is reached only when StartDateAndTime's date is today or earlier; the
            // start day counts from midnight, whatever its time.
            switch (scheduleParameters.MonthlyProcessVariant )
            {
              case MonthlyScheduleProcessorParameters.MonthlyVariant.DayOfMonth :
                // This is the day of the month, from 1 to 31.
                int currentMonthDay = DateTime.Now.Day ;
                
                // A null array throws NullReferenceException, and an empty array never enqueues.
                foreach (int dayOfMonthToRun in scheduleParameters.DaysToProcess )
                {
                  if (dayOfMonthToRun == currentMonthDay)
                  {         
                    EnqueueItemForToday(schedule , scheduleParameters.StartDateAndTime , itemsToEnqueue ) ;
                    // This stops at the first match, so a day listed twice still enqueues only
                    // once.
                    break ;
                  }                                  
                }
                break;

              case MonthlyScheduleProcessorParameters.MonthlyVariant.EveryNMonths :
                // A schedule that has never run is enqueued immediately, whatever
                // EveryNMonthsValue is.
                if (!schedule.InstanceScheduleLastRun.HasValue )
                {
                  // OK to run it now
                  EnqueueItemForToday(schedule , scheduleParameters.StartDateAndTime , itemsToEnqueue ) ;
                }
                else 
                {
                  // work out how many months have passed since the schedule instance last ran.
                  // if the number of months passed is greater or equal to the pass frequency value
                  // then the work item is OK to run.
                  DateTime lastRun = schedule.InstanceScheduleLastRun.Value ;
                  // This counts calendar months and ignores the day, so a last run in November
                  // with today in February of the next year gives 1*12 + 2 - 11 = 3, and the 31st
                  // of one month to the 1st of the next gives 1.
                  int monthsSinceLastRun = (DateTime.Now.Year - lastRun.Year) * 12 + DateTime.Now.Month - lastRun.Month ;
 
                  // A value of 0 or less is always met, so the schedule then runs on every day
                  // that passes the once-per-day guard.
                  if (monthsSinceLastRun >= scheduleParameters.EveryNMonthsValue )
                  {
                    // enough months have passed since the last run
                    EnqueueItemForToday(schedule , scheduleParameters.StartDateAndTime , itemsToEnqueue ) ;
                  }
                }
                break;

              case MonthlyScheduleProcessorParameters.MonthlyVariant.FirstDayOfMonth :
                // This is true only on day 1, so a day with no processing run is not made up
                // later.
                if (DateTime.Now.Day == 1 )
                {
                  // it's the first day of the month - it's OK to run it
                  EnqueueItemForToday(schedule , scheduleParameters.StartDateAndTime , itemsToEnqueue ) ;
                }
                break;
              
              case MonthlyScheduleProcessorParameters.MonthlyVariant.LastDayOfMonth :
                // DateTime.Now is read once so that year, month and day come from the same
                // instant; separate reads could straddle midnight at the end of a month.
                DateTime currentTime = DateTime.Now;                
                // For example, DaysInMonth gives 29 for February of a leap year and 28 otherwise.
                if (DateTime.DaysInMonth(currentTime.Year , currentTime.Month ) == currentTime.Day)
                {                
                     EnqueueItemForToday(schedule , scheduleParameters.StartDateAndTime , itemsToEnqueue ) ;
                }
                break;

              default:
                // An undefined value, such as an integer cast to the enum, throws here, which
                // aborts ProcessSchedule, and its finally block then removes the processing mark.
                throw new InvalidOperationException("no code path authored for MonthlyProcessVariant: " + scheduleParameters.MonthlyProcessVariant ) ;
              }
              
            }          
        }

       return itemsToEnqueue;
      }  											  	  
  }
 }
