using System;
using System.Collections.Generic;
using NQueue.Entities;
using NQueue.DataServices;
using System.Runtime.Remoting ;
using System.Diagnostics;
using NQueue.BusinessServices.Scheduling.ScheduleProcessors ;
using NQueue.Client ;

namespace NQueue.BusinessServices.Scheduling
{
  /// <summary>
  /// Executes any job schedules that are currently pending.
  /// </summary>
  public class Scheduler
  {
    /// <summary>
    /// This <c>static</c> method checks each schedule for being processed and if indicated
    /// triggers that schedule to be processed.
    /// </summary>
    /// <param name="hostInstanceID">The identifier of this worker host instance.</param>
    public static void CheckAndExecuteSchedules(int hostInstanceID)
    {
      Trace.WriteLine(string.Format("Checking schedules for host instance ID {0}",
        hostInstanceID.ToString() )) ;

      // read through all schedule types defined in the database
      List<ScheduleType> scheduleTypes = DBScheduling.GetAllScheduleTypes() ;
      
      // An empty schedule type table is treated as a configuration error rather than as nothing to
      // do.
      if (scheduleTypes.Count == 0)
      {
        throw new InvalidOperationException("No schedule types defined") ;
      }
      
      // Look through all schedule types defined in the database.  
      foreach (ScheduleType scheduleType in scheduleTypes )
      {
        // is the schedule type currently already being processed ?
        if (!scheduleType.ProcessingHostInstanceID.HasValue )  
        {
          // instantiate the schedule processor
          ScheduleProcessor scheduleProcessor = CreateScheduleProcessor(scheduleType) ;
          // The processor was built with its parameterless constructor, so both identifiers must
          // be set before IsScheduleTypeDue or ProcessSchedule runs.
          scheduleProcessor.ScheduleTypeID = scheduleType.ScheduleTypeID ;
          scheduleProcessor.HostInstanceID = hostInstanceID;     
        
          // let's see if we have to
          // process anything at all.                
          ScheduleProcessingDueResults results 
            = scheduleProcessor.IsScheduleTypeDue(scheduleType.LastProcessed, scheduleType.NextProcessDue) ;

          Trace.WriteLine(string.Format("Processor {0} indicates schedule is {1}", 
            scheduleType.ScheduleTypeClassName, results ));

          switch (results) 
          {
            case ScheduleProcessingDueResults.NotDue:
              // With continue, the remaining schedule types are still checked.
              continue ;
          
            // OverDue only adds a log entry and is then processed exactly like DueNow.
            case ScheduleProcessingDueResults.OverDue:
              // log an event informing that the schedule is late               
              EventLogger.LogInformationEvent(
                string.Format("Schedule run for schedule type {0} was overdue and will now run", scheduleType.ScheduleTypeName )) ;            

               // and process it...
               scheduleProcessor.ProcessSchedule(scheduleType.LastProcessed) ;
               break ;

            case ScheduleProcessingDueResults.DueNow:             
              // we have to do some work...
              scheduleProcessor.ProcessSchedule(scheduleType.LastProcessed) ;
              break ;
          }
        }
      }
    }

   /// <summary>
   /// Does the creation handling of the Schedule Processor for a particular
   /// schedule type.
   /// </summary>
   /// <param name="schedule">The schedule type whose schedule processor is to be created.</param>
   /// <returns>The schedule processor instance for the schedule type.</returns>
    private static ScheduleProcessor CreateScheduleProcessor(ScheduleType schedule)
    {
      // A failure is logged with the names needed to find the misconfigured row, and then
      // rethrown.
      try
      {
        ObjectHandle handle = 
         Activator.CreateInstance(schedule.ScheduleTypeStrongName , schedule.ScheduleTypeClassName ) ;
       
        return (ScheduleProcessor) handle.Unwrap() ;
      }
      catch (Exception ex)
      {
        EventLogger.LogErrorEvent(
         string.Format("Fatal Error: Error activating instance of the schedule processor " +
            "for schedule type \"{0}\", class {1} in {2}", 
              schedule.ScheduleTypeName, schedule.ScheduleTypeClassName,
                schedule.ScheduleTypeStrongName) , ex  ) ;
         // The bare throw keeps the original stack trace, and one bad schedule type stops the loop
         // for all the types after it.
         throw ;
      }            
    }  

  }
}
