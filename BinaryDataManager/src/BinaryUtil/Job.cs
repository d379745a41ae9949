/*
 * Carries the settings of one job in private fields behind get and set method pairs. Nothing is
 * validated, and the setters store the caller's dictionaries by reference, so later changes to
 * those dictionaries show through the getters.
 */
using System;
using System.Collections.Generic;

namespace BinaryUtil
{
    /// <summary>
    /// One on-demand binary job from the script: where to POST, the blob it concerns, its headers
    /// and form params, and its timeout in milliseconds.
    /// </summary>
    public class Job
    {
        /// <summary>
        /// Null until setUrl is called; this class does not check that it is absolute.
        /// </summary>
        private string url;
        private string blobid;
        private string reqState;
        /// <summary>
        /// False until setIsDownload(true) is called.
        /// </summary>
        private bool isDownload;
        private string imageColumnName;
        /// <summary>
        /// 0 until set; no range or sign is checked here.
        /// </summary>
        private int networkTimeout;
        /// <summary>
        /// Header names mapped to values; null until setHeaders is called.
        /// </summary>
        private Dictionary<string, string> headers;
        /// <summary>
        /// Values are typed as object, so a form param may hold any type; null until setPayload is
        /// called.
        /// </summary>
        private Dictionary<string, object> payload;

        public string getUrl() { return url; }
        public void setUrl(string url) { this.url = url; }

        public string getBlobid() { return blobid; }
        public void setBlobid(string blobid) { this.blobid = blobid; }

        public string getReqState() { return reqState; }
        public void setReqState(string reqState) { this.reqState = reqState; }

        public bool getIsDownload() { return isDownload; }
        public void setIsDownload(bool isDownload) { this.isDownload = isDownload; }

        public string getImageColumnName() { return imageColumnName; }
        public void setImageColumnName(string imageColumnName) { this.imageColumnName = imageColumnName; }

        public int getNetworkTimeout() { return networkTimeout; }
        public void setNetworkTimeout(int networkTimeout) { this.networkTimeout = networkTimeout; }

        public Dictionary<string, string> getHeaders() { return headers; }
        public void setHeaders(Dictionary<string, string> headers) { this.headers = headers; }

        public Dictionary<string, object> getPayload() { return payload; }
        public void setPayload(Dictionary<string, object> payload) { this.payload = payload; }
    }
}
