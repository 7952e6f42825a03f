/*
 * Describes a job type: its ID, name and description, plus the assembly strong name, class type
 * and configuration file that point to the code to run. Unlike DequeuedWorkItem, this JobName has
 * no placeholder for null, and ToString returns it directly.
 */
using System;

namespace NQueue.Entities
{
    public class JobDefinition
    {
        #region private fields

        private Int32 _jobDefinitionID;
        private String _jobName;
        private String _jobDescription;
        private String _jobAssemblyStrongName;
        private String _jobClassType;
        private String _jobConfigFile;

        #endregion

        #region public properties

        public Int32 JobDefinitionID
        {
            get { return _jobDefinitionID; }
            set { _jobDefinitionID = value; }
        }

        public String JobName
        {
            get { return _jobName; }
            set { _jobName = value; }
        }

        public String JobDescription
        {
            get { return _jobDescription; }
            set { _jobDescription = value; }
        }
        
        /// <summary>
        /// Together with JobClassType, this names the assembly and type of the job. Both are stored
        /// as plain strings without any check.
        /// </summary>
        public String JobAssemblyStrongName
        {
            get { return _jobAssemblyStrongName; }
            set { _jobAssemblyStrongName = value; }
        }

        public String JobClassType
        {
            get { return _jobClassType; }
            set { _jobClassType = value; }
        }

        public String JobConfigFile
        {
            get { return _jobConfigFile; }
            set { _jobConfigFile = value; }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Shows the job name alone, so a definition with no name set prints as null.
        /// </summary>
        public override String ToString()
        {
            return JobName;
        }

        #endregion
    }
}
