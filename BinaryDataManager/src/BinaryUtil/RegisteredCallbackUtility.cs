/*
 * Static registry for four JS callbacks: prepare-jobs, get-jobs, universal success and universal
 * error. They are stored through the setters and read through the getters, and PollingMaster reads
 * the first two on every pass of its loop. The fields are volatile, so a handler set on one thread
 * is seen by the polling thread.
 */
using Framework;

namespace BinaryDataManager.BinaryUtil
{
    public class RegisteredCallbackUtility
    {
        /// <summary>
        /// Public fields, so they can also be assigned directly without going through the setters.
        /// </summary>
        public static volatile IJSFunction prepareJobs_ = null;
        public static volatile IJSFunction getJobs_ = null;
        public static volatile IJSFunction universalSucessCallback_ = null;
        public static volatile IJSFunction universalErrorCallback_ = null;
        public static volatile RegisteredCallbackUtility callBackUtility_ = null;
       
        static RegisteredCallbackUtility()
        {
            if (callBackUtility_ == null)
            {
                callBackUtility_ = new RegisteredCallbackUtility();
            }
        }

        /// <summary>
        /// Replaces any earlier handler. Passing null unregisters it, and PollingMaster then skips
        /// the prepare call.
        /// </summary>
        public static void setPrepareJobsCallbackHandler(IJSFunction getNextJob)
        {
            RegisteredCallbackUtility.prepareJobs_ = getNextJob;
        }

        public static IJSFunction getGetJobsCallBackHandler()
        {
            return RegisteredCallbackUtility.getJobs_;
        }
        
        /// <summary>
        /// The parameter shadows the static field, which is why the assignment names the class
        /// explicitly.
        /// </summary>
        public static void setGetJobsCallBackHandler (IJSFunction getJobs_)
        {
            RegisteredCallbackUtility.getJobs_ = getJobs_;
        }

        public static void setUniversalSucessCallbackHandler (IJSFunction universalSucessCallback)
        {
            RegisteredCallbackUtility.universalSucessCallback_ = universalSucessCallback;
        }

        public static void setUniversalErrorCallbackHandler(IJSFunction universalErrorCallback)
        {
            RegisteredCallbackUtility.universalErrorCallback_ = universalErrorCallback;
        }

        public static IJSFunction getPrepareJobsCallbackHandler()
        {
            return RegisteredCallbackUtility.prepareJobs_;
        }

        public static IJSFunction getUniversalSucessCallbackHandler()
        {
            return RegisteredCallbackUtility.universalSucessCallback_;
        }

        public static IJSFunction getUniversalErrorCallbackHandler()
        {
            return RegisteredCallbackUtility.universalErrorCallback_;
        }
    }
}
