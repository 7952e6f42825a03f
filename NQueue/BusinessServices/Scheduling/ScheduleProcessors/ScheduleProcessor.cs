using System;
using System.Collections.Generic;
using System.Text;
using NQueue.Entities ;
using NQueue.DataServices;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;

namespace NQueue.BusinessServices.Scheduling.ScheduleProcessors
{
  /// <summary>
  /// Abstract base class for all Schedule Processors.
  /// </summary>
    public abstract class ScheduleProcessor
    {
     /// <summary>
     ///  This abstract method gives the type of the class that this schedule
     ///  processor requires to describe its schedule information. For example the
     ///  the minute-schedule processor requires the type of a class that contains
     ///  two properties describing the number of minutes between processing times and a date time
     ///  signifying when the schedule should commence processing.
     /// </summary>
     public abstract Type ParametersType { get ; }

      /// <summary>
      /// This abstract method returns a value that indicates whether the Schedule Type
      /// that this schedule processor is responsible for processing instances of is due
      /// to be run now or not.
      /// </summary>
      /// <param name="lastRunDateTime">The last time the Schedule Type was processed.  This parameter allows the Schedule
      /// Processor to calculate the length of time since the last Schedule Type run.  This parameter
      /// will have a <c>NULL</c> value if the Schedule Type has never been processed.</param>
      /// <param name="anticipatedNextRunDateTime">The date / time that the next run for the Schedule Type was thought to be
      /// due.</param>
      /// <returns>An enumerated value indicating what should be done with the Schedule Type, whether to process it or not.</returns>    
        public abstract ScheduleProcessingDueResults IsScheduleTypeDue(DateTime? lastRunDateTime,
               DateTime? anticipatedNextRunDateTime ) ;


      /// <summary>
      /// This abstract method returns a <c>DateTime</c> indicating the next time that a Schedule Instance
      /// of this Schedule Type will be need to be processed.  This method is used when the Schedule Type
      /// has not effectively indicated when the next run will be.  For example, a minute-based
      /// Schedule Type might assume that the next Schedule Instance that needs to be processed might
      /// need to be processed two minutes from now.
      /// </summary>
      /// <remarks>This method is used only to set initial conditions during processing of a schedule; it provides
      /// an initial assumption of the next time the Schedule Type will be run that can then be modified
      /// when the Concrete Schedule Processor actually processes the next Schedule Type and works out
      /// when it really should be next run.  For example, a minute-based schedule type could assume 
      /// the schedule type will be run again in two minutes; then when the next run actually starts
      /// it might discover it should not be run in two minutes but one minute from now and can 
      /// make that correction. </remarks>
      /// <returns>A date / time that an new instance of this Schedule Type should be run next.</returns>
        public abstract DateTime GetIndicativeNextRunDateTime() ;


        /// <summary>
        /// No-parameter constructor for the <c>ScheduleProcessor</c>.
        /// </summary>
        public ScheduleProcessor() { }

       /// <summary>
       /// Parameterised constructor for the <c>ScheduleProcessor</c>.
       /// </summary>
       /// <param name="scheduleTypeID">The identifier of the Schedule Type this processor is to process.</param>
       /// <param name="hostInstanceID">The identifier of the host instance on which this schedule processor is running.</param>
        public ScheduleProcessor(int scheduleTypeID, int hostInstanceID)
        {
          // These are set only by this constructor; processors created through the parameterless
          // constructor get their values from the property setters.
          _scheduleTypeID = scheduleTypeID ;
          _hostInstanceID = hostInstanceID ;
        }

        private int _scheduleTypeID ;
        private int _hostInstanceID ;

     /// <summary>
     /// Mandatory property containing the identifier of the Schedule Type that this
     /// schedule processor is handling.
     /// </summary>
        public int ScheduleTypeID 
        {
          get {return _scheduleTypeID ; }
          set {_scheduleTypeID = value ; }
        }
        
        /// <summary>
        /// Mandatory property containing the identifier of the host instance on which this
        /// schedule processor is running.
        /// </summary>
        public int HostInstanceID 
        {
          get {return _hostInstanceID ; }
          set { _hostInstanceID = value ; }
        }
        
        /// <summary>
        /// This method handles the processing of a <c>ScheduleType</c>. This method involves
        /// calling concrete schedule processors to generate any <c>WorkItemToEnqueue</c> describing
        /// the conditions when work item instances are to be run.  Those work items instances
        /// are enqueued in the program's processing queue when ready to commit all changes to the database.
        /// </summary>
        /// <param name="lastProcessed">The time the Schedule Type was last processed.</param>
        /// <returns>Returns <c>true</c> if the schedule was processed, <c>false</c> otherwise.</returns>
        public bool ProcessSchedule(DateTime? lastProcessed)
        {
          // mark the schedule type as currently being processed
          bool okToRun = 
               DBScheduling.MarkScheduleTypeAsBeingProcessed(ScheduleTypeID, lastProcessed ,HostInstanceID ) ;
         
          // A false result means the mark was not placed, so nothing is read or enqueued and the
          // caller sees false.
          if (!okToRun)
          {
            // another thread or process got in first before this one
            // was able to mark as being processed
            return false ;
          }

          // This becomes true only after the database call returns, so any exception before that
          // point leaves it false.
          bool committed = false ;
          
          try
          {
            // read the job instance schedules for this schedule type
            List<JobInstanceSchedule> schedules 
              = DBJobInstance.GetJobInstanceSchedulesForScheduleType(ScheduleTypeID) ;
                      
            Trace.WriteLine(string.Format("Found {0} instance schedules for schedule type ID {1}", 
                              schedules.Count, ScheduleTypeID )) ; 
                      
            List<WorkItemToEnqueue> itemsToEnqueue = new List<WorkItemToEnqueue>() ;
            
            // for each job instance schedule, call the concrete implementation of the schedule processor.
            foreach (JobInstanceSchedule schedule in schedules)
            {
              // Parameters are deserialised per schedule; a failure on any one schedule aborts the
              // whole schedule type before anything is enqueued.
              itemsToEnqueue.AddRange(
                    ExecuteConcreteInstanceScheduleProcessing(schedule, 
                          DeserialiseParametersObject(schedule.ScheduleParameters))) ;
            }
         
           Trace.WriteLine(string.Format("Found {0} work items to enqueue", 
                itemsToEnqueue.Count  )) ;

           // All items and the schedule list, carrying each JobInstanceScheduleWasJustProcessed
           // flag, go in one call only after every schedule has been evaluated.
           DBWorkQueue.TransactionallyEnqueueWorkScheduleListAndMarkComplete(
              itemsToEnqueue, schedules, ScheduleTypeID, 
                  lastProcessed, GetIndicativeNextRunDateTime() , HostInstanceID ) ;   

           // mark committed true to avoid the exception handler from
           // removing the process mark
           committed = true ;          
         }      
         finally
         {
          // There is no catch block, so after the mark is removed the exception still reaches the
          // caller.
          if (!committed )
          {
           // in the event that an exception occurred or something else that haulted the commit handling
           // remove the schedule type mark of being processed.
           // we don't want need to check for delete success. if the mark cannot be deleted, it means
           // the schedule type in the database was already changed to reflect that the schedule
           // completion handling is complete anyway.
           DBScheduling.RemoveScheduleTypeProcessingMark(ScheduleTypeID, HostInstanceID ) ;            
          }
         }
     
       // This returns true even when no work items were produced.
       return true ; 
       }         

   
        /// <summary>
        /// Does the handling of work items for processing that are embodied by day variants.
        /// </summary>
       /// <param name="schedule">The <c>JobInstanceSchedule</c> to be processed.</param>
        /// <param name="startDateAndTime">The <c>DateTime</c> to start processing.</param>
        /// <param name="itemsToEnqueue">A reference to a generic list of items that are being enqueued.</param>
        protected static void EnqueueItemForToday(JobInstanceSchedule schedule, DateTime startDateAndTime, List<WorkItemToEnqueue> itemsToEnqueue   )
        {   
          // enqueue it for today         
          itemsToEnqueue.Add(new WorkItemToEnqueue(schedule.JobInstanceID   , 
            DateTime.Now.Date + startDateAndTime.TimeOfDay )) ;
          
          // mark that the schedule has now been processed
          schedule.JobInstanceScheduleWasJustProcessed = true ;
        }
      
        /// <summary>
        /// Converts the serialized XML format of a job schedule's parameters to an actual object
        /// instance.
        /// </summary>
        /// <param name="serialisedParameterInformation">XML data contained in the database for a job instance schedule.</param>
        /// <returns>An actual instance of the type of parameters information that the schedule processor requires.</returns>
        public object DeserialiseParametersObject(string serialisedParameterInformation)
        {
           // String-typed parameters are stored as raw text and must not go through XmlSerializer.
           if (ParametersType == typeof(string))
           {
             return serialisedParameterInformation ;
           }

           byte[] data = Encoding.UTF8.GetBytes(serialisedParameterInformation) ;
           // The stream covers exactly the UTF-8 bytes of the stored text.
           MemoryStream ms = new MemoryStream(data, 0, data.Length, true, true) ;

           XmlReaderSettings readerSettings = new XmlReaderSettings() ;
           // Prohibiting DTDs and using a null resolver stops the reader from expanding DTD
           // entities or fetching external resources while it reads stored text.
           readerSettings.DtdProcessing = DtdProcessing.Prohibit ;
           readerSettings.XmlResolver = null ;
           XmlReader reader = XmlReader.Create(ms, readerSettings) ;
         
           // A serializer is built for ParametersType on every call, so the XML root must match
           // that type or Deserialize throws InvalidOperationException.
           XmlSerializer xmlSerializer = new XmlSerializer(ParametersType) as XmlSerializer;           
           return xmlSerializer.Deserialize(reader) ; 
        }

        /// <summary>
        /// Returns a typed blank parameters instance of the right type to be used
        /// with the concrete schedule processor.
        /// </summary>
        /// <returns>A empty instance of the type of parameters information that the schedule processor requires.</returns>
        public object GetBlankParametersObject()
        {
          // The string special case is needed because Activator.CreateInstance cannot build a
          // string, which has no parameterless constructor.
          if (ParametersType == typeof(string))
          {
            return "" ;
          }

          // The parameters type needs a public parameterless constructor or this throws
          // MissingMethodException.
          return Activator.CreateInstance (ParametersType) ;
        }

      /// <summary>
      /// The concrete schedule processor should take the schedule information and from that
      /// determine which job instances should be processed on this particular schedule run.s
      /// </summary>
      /// <remarks>This method provides abstraction of handling of different kinds of schedule recurrances such as
      /// minutely, hourly , daily etc.  Each derived concrete <c>ScheduleProcessor</c> handles
      /// one instance of a job instance schedule; the calling Schedule Type level processor takes
      /// each job instance schedule for the schedule type and passes it to the concrete 
      /// implementation of this method to decide what work instance should be run from
      /// those job instance schedules. The Schedule Type level processor
      /// aggregates all those work items and pops them into the database. It is for this 
      /// reason that this methos returns an array of items to enqueue rather than committing
      /// the items to enqueue itself.</remarks>
      /// <param name="schedule">The <c>JobInstanceSchedule</c> object currently being processed by this schedule processor.</param>
      /// <param name="scheduleParametersObject">An object typed already for the schedule processor that contains the
      /// parameters information for the <c>JobInstanceSchedule</c>.</param>
      /// <returns>A generic list of <c>WorkItemToEnqueue</c> instances that the Schedule Type processor will pass 
      /// on to the database layer to be commtted.</returns>
        protected abstract List<WorkItemToEnqueue> ExecuteConcreteInstanceScheduleProcessing(JobInstanceSchedule schedule , object scheduleParametersObject ) ;
   }
}
