using System;
using System.Collections.Generic;
using NQueue.Entities  ;
using NQueue.DataServices;
using System.Runtime.Remoting;
using NQueue.BusinessServices.Scheduling.ScheduleProcessors ;

namespace NQueue.BusinessServices.Scheduling
{
  /// <summary>
  /// This wrapper class exposes functionality for the management of job schedules associated with
  /// job instances.
  /// </summary>
  public class ScheduleManager
  {
    /// <summary>
    /// This <c>static</c> method gets all available schedule types defined within the queue.
    /// </summary>
    /// <returns>A generic list of ScheduleType instances.</returns>
    public static List<ScheduleType> GetAllScheduleTypes()
    {
      // Every schedule type is returned, including ones whose ProcessingHostInstanceID shows
      // another host is already processing them.
      return DBScheduling.GetAllScheduleTypes() ;
    }

    /// <summary>
    /// This <c>static</c> method creates and returns an instance of a  <c>ScheduleProcessor</c> based on
    /// a <c>ScheduleType</c>.
    /// </summary>
    /// <param name="scheduleType">The <c>ScheduleType</c> whose <c>ScheduleProcessor</c> instance to create.</param>
    /// <returns>The <c>ScheduleProcessor</c> instance for the schedule type.</returns>
    public static ScheduleProcessor GetScheduleProcessor(ScheduleType scheduleType)
    {
          // The assembly and class named in the schedule type row are loaded by name through the
          // parameterless constructor, so ScheduleTypeID and HostInstanceID stay 0 until the
          // caller sets them.
          ObjectHandle handle = 
            Activator.CreateInstance(scheduleType.ScheduleTypeStrongName , scheduleType.ScheduleTypeClassName ) ;
       
          // The cast throws InvalidCastException when the named class does not derive from
          // ScheduleProcessor.
          return (ScheduleProcessor) handle.Unwrap() ;
    }    

    
    /// <summary>
    /// This <c>static</c> method gets a particular Schedule Processor when this data
    /// is not already loaded.
    /// </summary>
    /// <param name="scheduleTypeID">The identifier of the Schedule Type whose Schedule Processor should be loaded.</param>
    /// <returns>The <c>ScheduleProcessor</c> instance for the schedule type.</returns>
    public static ScheduleProcessor GetScheduleProcessor(int scheduleTypeID)
    {
      // The schedule type is looked up by its identifier, and the processor is then created the
      // same way as in the overload above.
      ScheduleType scheduleType = DBScheduling.GetSchedule(scheduleTypeID) ;
      return GetScheduleProcessor(scheduleType) ;
    }   

    /// <summary>
    /// This <c>static</c> method inserts a new job instance schedule into the database.
    /// </summary>
    /// <param name="jobInstanceID">The identifier of the <c>JobInstance</c> to which this schedule will apply.</param>
    /// <param name="scheduleTypeID">The identifier of the <c>ScheduleType</c> that specifies the type of schedule this instance
    /// is.  This identifier will have an implied <c>ScheduleType</c> that will need to be the match of the type of
    /// parameters being passed in <c>scheduleParameters</c>.
    /// </param>
    /// <param name="scheduleParameters">The parameters that will be provided to the appropriate
    /// <c>ScheduleProcessor</c> during processing of the schedule.  This actual object for this 
    /// type is given by the <c>ScheduleProcessor.ParametersType</c> property.</param>
    public static void InsertInstanceSchedule(int jobInstanceID , int scheduleTypeID, object scheduleParameters)
    {
      // The stored text must be something the processor's DeserialiseParametersObject can read
      // back: raw text when ParametersType is string, otherwise XML of that type.
      string serialisedParameters = SerialisationHelper.SerialiseObject(scheduleParameters) ;      
      DBJobInstance.InsertInstanceSchedule(jobInstanceID, scheduleTypeID , serialisedParameters) ;
    }

    /// <summary>
    ///  This <c>static</c> method deletes a particular job instance schedule.
    /// </summary>
    /// <param name="jobInstanceSchedule">The job instance schedule to delete.</param>
    public static void DeleteInstanceSchedule(JobInstanceSchedule jobInstanceSchedule) 
    {     
      // Only the identifier is used, so the rest of the passed object may be stale.
      DBJobInstance.DeleteInstanceSchedule(jobInstanceSchedule.JobInstanceScheduleID ) ;      
    }
      
  }  
}
