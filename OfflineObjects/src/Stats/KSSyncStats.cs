/*
 * Collects sync statistics for one named object: per-batch upload and download records, running
 * totals of records moved each way, a start time and an elapsed time. It renders them as a
 * readable report and as a dictionary. Adding a batch updates the matching total at once, while
 * the combined count is filled in only by SetNumberOfRecordsSynced.
 */
using System.Collections.Generic;
using System.Text;
using System.Diagnostics.Contracts;
using SDKCommons.CommonUtility;

namespace OfflineObjects.Stats
{
    class KSSyncStats
    {
        internal string Name
        {
            get { return name; }
            // A non-null value is stored as whatever ObjectNameFromFullyQualifiedName returns for
            // it; null is stored unchanged.
            set
            {
                if (value != null)
                {
                    name = Setup.Utils.KSMetadataUtils.ObjectNameFromFullyQualifiedName(value);
                }
                else
                {
                    name = value;
                }
            }
        }

        internal ulong SyncElapsedTime { get; set; }

        /// <summary>
        /// ToString converts this through NormalizeTicksToMilliseconds, whereas SyncElapsedTime is
        /// printed with a milliseconds label unchanged.
        /// </summary>
        internal ulong StartTime {get;set;}

        internal uint TotalRecordsDownloaded { get { return totalRecordsDownloaded; }  }

        internal uint TotalRecordsUploaded { get { return totalRecordsUploaded; } }

        internal List<KSSyncBatch> UploadStats { get; } = new List<KSSyncBatch>();

        internal List<KSSyncBatch> DownloadStats { get; } = new List<KSSyncBatch>();

        private string name;

        private uint numberOfRecordsSynced;

        private uint totalRecordsDownloaded;

        private uint totalRecordsUploaded;

        /// <summary>
        /// Each added batch raises the upload total by its NumberOfRecords immediately; for
        /// example, batches of 10 and 5 give TotalRecordsUploaded 15.
        /// </summary>
        internal void AddUploadBatchStats(KSSyncBatch uploadData)
        {
            UploadStats.Add(uploadData);
            totalRecordsUploaded += uploadData.NumberOfRecords;
        }

        internal void AddDownloadBatchStats(KSSyncBatch downloadData)
        {
            DownloadStats.Add(downloadData);
            totalRecordsDownloaded += downloadData.NumberOfRecords;
        }

        /// <summary>
        /// Adds the record counts of all upload and download batches onto numberOfRecordsSynced.
        /// Starting from 0, uploads of 10 and 5 and a download of 20 give 35; until this is called,
        /// both outputs show 0.
        /// </summary>
        internal void SetNumberOfRecordsSynced()
        {
            foreach (KSSyncBatch batch in UploadStats)
            {
                numberOfRecordsSynced += batch.NumberOfRecords;
            }

            foreach (KSSyncBatch batch in DownloadStats)
            {
                numberOfRecordsSynced += batch.NumberOfRecords;
            }
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder("");
            stringBuilder.Append("Name : ").Append(Name).Append(" \n");
            stringBuilder.Append("Start Time :").Append(PerformanceUtils.NormalizeTicksToMilliseconds(StartTime)).Append(" ms\n");
            stringBuilder.Append("Total Sync Time : ").Append(SyncElapsedTime).Append(" ms\n");
            stringBuilder.Append("Total Records Synced : ").Append(numberOfRecordsSynced).Append(" \n");
            stringBuilder.Append("Total Records Downloaded :").Append(totalRecordsDownloaded).Append('\n');
            stringBuilder.Append("Total Records Uploaded :").Append(totalRecordsUploaded).Append('\n');

            stringBuilder.Append("Upload SyncStats\n");
            // Batches are numbered from 1 in the order they were added, and the numbering restarts
            // for downloads.
            int tracker = 1;
            foreach (KSSyncBatch stat in UploadStats)
            {
                stringBuilder.Append(" Upload Batch :").Append(tracker).Append(" \n");
                ++tracker;
                stringBuilder.Append(stat.ToString());
            }
            stringBuilder.Append("Download SyncStats\n");
            tracker = 1;
            foreach (KSSyncBatch stat in DownloadStats)
            {
                stringBuilder.Append(" Download Batch :").Append(tracker).Append(" \n");
                ++tracker;
                stringBuilder.Append(stat.ToString());
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Unsigned counters are cast to int and the time values to double by way of long, so
        /// consumers get signed types. Each batch list becomes a list of the dictionaries its
        /// batches produce, with skipNonEndUserStatsDetails passed through to each batch.
        /// </summary>
        internal Dictionary<string, object> ToDictionary(bool skipNonEndUserStatsDetails)
        {
            Dictionary<string, object> performanceDict = new Dictionary<string, object>();
            performanceDict.Add("name", name);
            performanceDict.Add("startTime", (double)(long)PerformanceUtils.NormalizeTicksToMilliseconds(StartTime));
            performanceDict.Add("syncElapsedTime", (double)(long)SyncElapsedTime);
            performanceDict.Add("numberOfRecordsSynced", (int)numberOfRecordsSynced);
            performanceDict.Add("totalUploadedRecords", (int)totalRecordsUploaded);
            performanceDict.Add("totalDownloadedRecords", (int)totalRecordsDownloaded);

            List<Dictionary<string, object>> uploadStatsList = new List<Dictionary<string, object>>();
            foreach (KSSyncBatch stat in UploadStats)
            {
                uploadStatsList.Add(stat.ToDictionary(skipNonEndUserStatsDetails));
            }
            performanceDict.Add("uploadStats", uploadStatsList);

            List<Dictionary<string, object>> downloadStatsList = new List<Dictionary<string, object>>();
            foreach (KSSyncBatch stat in DownloadStats)
            {
                downloadStatsList.Add(stat.ToDictionary(skipNonEndUserStatsDetails));
            }
            performanceDict.Add("downloadStats", downloadStatsList);
            return performanceDict;
        }
    }
}
