// Stand-in for the camera driver's .NET API: the error codes of the simulated cameras, not the real driver's.
using System;

namespace mv.impact.acquire
{
    public enum TDMR_ERROR
    {
        DMR_NO_ERROR = 0,
        DMR_TIMEOUT = -1,
        DMR_NO_FREE_REQUEST = -2,
        DMR_PIXEL_FORMAT_NOT_SUPPORTED = -3
    }

    public class ImpactAcquireException : Exception
    {
        //-----------------------------------------------------------------------------
        internal ImpactAcquireException(TDMR_ERROR errorCode)
        //-----------------------------------------------------------------------------
            : base(getErrorCodeAsString(errorCode))
        {
        }

        public string errorCodeAsString { get { return Message; } }

        //-----------------------------------------------------------------------------
        public static string getErrorCodeAsString(int errorCode)
        //-----------------------------------------------------------------------------
        {
            return Enum.IsDefined(typeof(TDMR_ERROR), errorCode) ? ((TDMR_ERROR)errorCode).ToString() : "unknown error code";
        }

        //-----------------------------------------------------------------------------
        public static string getErrorCodeAsString(TDMR_ERROR errorCode)
        //-----------------------------------------------------------------------------
        {
            return getErrorCodeAsString((int)errorCode);
        }
    }
}
