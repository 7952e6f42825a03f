/*
 * Identifies a host by a numeric ID and a name. It can be built empty and filled property by
 * property, or built in one step with the two-argument constructor.
 */
using System;

namespace NQueue.Entities
{
    public class Host
    {
        #region private fields

        private Int32 _hostID;
        private String _hostName;

        #endregion

        #region ctor

        public Host()
        {
        }

        public Host(Int32 hostID, String hostName)
        {
            _hostID = hostID;
            _hostName = hostName;
        }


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

        #endregion

        #region public methods

        /// <summary>
        /// Returns only the name, without the ID, so two hosts with the same name print the same.
        /// The result is null until a name is assigned.
        /// </summary>
        public override String ToString()
        {
            return HostName;
        }

        #endregion


    }
}
