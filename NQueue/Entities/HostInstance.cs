/*
 * Describes one running instance of a host. It pairs the host's ID and name with an instance ID
 * and the name of the server the instance runs on. It has no logic: all four properties are plain
 * settable fields that start at zero or null.
 */
using System;

namespace NQueue.Entities
{
    public class HostInstance
    {
        #region private fields

        private Int32 _hostID;
        private String _hostName;
        private Int32 _hostInstanceID;
        private String _serverName;


        #endregion

        #region public properties

        public Int32 HostID
        {
            get { return _hostID; }
            set { _hostID = value; }
        }

        public String HostName
        {
            get { return _hostName; }
            set { _hostName = value; }
        }

        public Int32 HostInstanceID
        {
            get { return _hostInstanceID; }
            set { _hostInstanceID = value; }
        }

        public String ServerName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }

        #endregion
    }
}
