using System;
using System.Collections.Generic;
using IxsaRix.Constants;
using IxsaRix.LogUtils;

namespace IxsaRix.UserHelperClasses
{
    /// <summary>
    /// Logger Config class is used for creating logger
    /// </summary>
    public class LoggerConfig
    {
        /// <summary>
        /// Can be used to Override application Settings due to idle/background
        /// </summary>
        public bool OverrideConfig { get; set; }
        /// <summary>
        /// Accumulator bytes size
        /// </summary>
        public int? BytesLimit
        {
            get { return bytesLimit; }
            set
            {
                // Assigning null restores the default of 5120 rather than clearing the limit, so
                // the getter never returns null.
                if (value.HasValue)
                {
                    bytesLimit = value;
                }
                else
                {
                    bytesLimit = LoggerConstants.DefaultSizeOfLogsInMemory;
                }
            }
        }
        /// <summary>
        /// Accumulator statement size
        /// </summary>
        public int? StatementsLimit
        {
            get { return statementsLimit; }
            set
            {
                // Assigning null restores the default of 20, so the limit is never left unset.
                if (value.HasValue)
                {
                    statementsLimit = value;
                }
                else
                {
                    statementsLimit = LoggerConstants.DefaultCountOfLogsInMemory;
                }
            }
        }
        /// <summary>
        /// Logger Level
        /// </summary>
        public LogLevel? LoggerLevel { get; set; }
        /// <summary>
        /// Time format for timestamp field
        /// </summary>
        public string TimeFormat { get; set; }
        /// <summary>
        /// Time zone preference
        /// </summary>
        public TimeZonePreferences TimeZone { get; set; }
        /// <summary>
        /// App Id of the App for which log persistor has to be created
        /// </summary>
        public string AppID { get; set; }
        /// <summary>
        /// App version
        /// </summary>
        public string AppVersion { get; set; }
        /// <summary>
        /// Session Id
        /// </summary>
        public string SessionID { get; set; }

        /// <summary>
        /// Persistor List
        /// </summary>
        private List<IPersistor> persistorList;
        /// <summary>
        /// Storing list of persistors configured on logger
        /// </summary>
        public List<IPersistor> PersistorList
        {
            get { return persistorList; }
        }

        /// <summary>
        /// Index of activated Persistor List
        /// </summary>
        public int? ActivatedPersistorList { get; set; }

        /// <summary>
        /// Added Persistors to Logger Config
        /// </summary>
        /// <param name="persistor"></param>
        public void addPersistor(IPersistor persistor)
        {
            // The list is created on first add, so PersistorList stays null until a persistor is
            // added.
            if (persistorList == null)
            {
                persistorList = new List<IPersistor>();
            }
            persistorList.Add(persistor);
        }

        /// <summary>
        /// holds the bytes limit to the accumulator
        /// </summary>
        private int? bytesLimit = LoggerConstants.DefaultSizeOfLogsInMemory;
        /// <summary>
        /// holds the statements limit
        /// </summary>
        private int? statementsLimit = LoggerConstants.DefaultCountOfLogsInMemory;

    }

}
