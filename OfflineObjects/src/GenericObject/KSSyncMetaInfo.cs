using System;
using System.Collections.Generic;
using OfflineObjects.Setup.Utils;

namespace OfflineObjects.GenericObject
{
    /*
        * Will be used to generate following values, which are realted to Object Service
        * 1. upload_sync_session_no : post sync upload session number (1, 2, 3, 4 ..) (syncOptions pass from user )
        * 2. replay_sequence_number (for latest replayed) : replay session number per foreign referce (1, 2, 3, 4 ..)
        * 3. first negative number : Not used now, will be helpfull when client side inset happens before first sync 
        * 
        * 
        * All the number will persit across the application wake-up, and restart 
        * 
        */
    internal class KSSyncMetaInfo
    {
        /// <summary>
        /// Name of the object service whose persisted meta info backs these counters; every read
        /// and update is keyed by it.
        /// </summary>
        private string objectServiceName;

        /// <summary>
        /// Defaults apply when nothing is persisted yet; values loaded in Init replace them.
        /// </summary>
        private int uploadSyncSessionNumber = 1; // Will always one with no syncOptions passed
        private int replaySequenceNumber = 1;
        /// <summary>
        /// Generated ids count downward from -1, so they never reach the non-negative range.
        /// </summary>
        private int lastGeneratedId = -1;

        internal KSSyncMetaInfo(string objectServiceName)
        {
            this.objectServiceName = objectServiceName;
            Init();
        }

        /// <summary>
        /// Loads persisted counters for this service. Keys match case-insensitively, and values are
        /// parsed via ToString, so a stored value that isn't an integer makes int.Parse throw out
        /// of the constructor.
        /// </summary>
        private void Init()
        {
            Dictionary<string, object> metaInfo = KSMetaInfoUtils.GetMetaInfoForObjectServiceName(objectServiceName);
            if (metaInfo != null)
            {
                foreach (var item in metaInfo)
                {
                    string key = item.Key;
                    if ("uploadsessionno".Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        uploadSyncSessionNumber = int.Parse(item.Value.ToString());

                    }
                    else if ("replaysequencenumber".Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        replaySequenceNumber = int.Parse(item.Value.ToString());
                    }
                    else if ("lastgeneratedid".Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        lastGeneratedId = int.Parse(item.Value.ToString());
                        // A persisted id of 0 or higher is reset to -1, which keeps generated ids
                        // negative. For example, a stored 5 becomes -1 and a stored -7 stays -7.
                        lastGeneratedId = (lastGeneratedId > -1) ? -1 : lastGeneratedId;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the current id, then persists the decremented value. With the counter at -3, the
        /// call returns -3 and stores -4. Persisting inside the lock keeps concurrent callers from
        /// getting the same id.
        /// </summary>
        internal int GetLastGeneratedId()
        {
                lock (this)
                {                   
                    int lastGeneratedIdCurrent = lastGeneratedId;
                    lastGeneratedId--;
                    Dictionary<string, object> metainfo = new Dictionary<string, object>();
                    metainfo.Add("lastgeneratedid", lastGeneratedId); //Adding new value
                    KSMetaInfoUtils.UpdateMetaInfoForObjectServiceName(objectServiceName, metainfo);
                    return lastGeneratedIdCurrent;
                }            
        }
        /// <summary>
        /// Returns the current number, then persists the incremented value. With the counter at 4,
        /// the call returns 4 and stores 5, so numbers stay unique across restarts.
        /// </summary>
        internal int GetReplaySequenceNumber()
        {                         
            lock (this)
            {
                int replaySequenceNumberCurrent = replaySequenceNumber;
                replaySequenceNumber++;
                Dictionary<string, object> metainfo = new Dictionary<string, object>();
                metainfo.Add("replaysequencenumber", replaySequenceNumber); //Adding new value
                KSMetaInfoUtils.UpdateMetaInfoForObjectServiceName(objectServiceName, metainfo);
                return replaySequenceNumberCurrent;
            }
        }
        /// <summary>
        /// Gives the last number handed out by GetReplaySequenceNumber without advancing it. Before
        /// any call it returns 0.
        /// </summary>
        internal int GetLastReplaySequenceNumber()
        {
            lock (this)
            {

                return (replaySequenceNumber - 1);                               
            }
        }
        /// <summary>
        /// Read-only here, since nothing in this class increments or persists the upload session
        /// number.
        /// </summary>
        internal int GetUploadSyncVersionNumber()
        {            
              lock (this)
                {
                    return uploadSyncSessionNumber;                    
                }            
        }
    }
}
