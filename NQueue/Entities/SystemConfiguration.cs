/*
 * Gathers hosts, host instances, job definitions and job instances into one object made of four
 * lists. The class never creates the lists, so each one is null until assigned. Each getter
 * returns the stored list itself, so a caller that adds or removes items changes this
 * configuration's contents.
 */
using System.Collections.Generic;
using NQueue.Entities;


namespace NQueue.Entities
{
    public class SystemConfiguration
    {
        #region private fields

        private List<Host> _hosts;
        private List<HostInstance> _hostInstances;
        private List<JobDefinition> _jobDefinitions;
        private List<JobInstance> _jobInstances;

        #endregion

        #region public properties

        public List<Host> Hosts
        {
            get { return _hosts; }
            set { _hosts = value; }
        }

        public List<HostInstance> HostInstances
        {
            get { return _hostInstances; }
            set { _hostInstances = value; }
        }

        public List<JobDefinition> JobDefinitions
        {
            get { return _jobDefinitions; }
            set { _jobDefinitions = value; }
        }

        public List<JobInstance> JobInstances
        {
            get { return _jobInstances; }
            set { _jobInstances = value; }
        }

        #endregion
    }
}
