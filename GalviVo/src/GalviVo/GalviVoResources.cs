/*
 * Integer IDs of localized strings looked up through LocalString. Among the IDs shown, QueryStatus
 * uses BACK, UPLOAD, PROG and STOP, and CancelUpload uses the two TOAST IDs.
 */
namespace GalviVo
{
    public class GalviVoResources
    {
        public const int IDS_TWEET                = 100;
        public const int IDS_AUTH_ERROR           = 102;
        public const int IDS_BACK                 = 103;
        public const int IDS_IN_PROG              = 104;
        public const int IDS_UPLOAD               = 105;
        public const int IDS_PROG                 = 106;
        public const int IDS_STOP                 = 107;
        public const int IDS_UPLOAD_ERROR         = 108;
        public const int IDS_EDC_OBSOLETE_VERSION = 109;
        public const int IDS_INVALID_IMAGE_FORMAT = 110;
        public const int IDS_EXCEEDED_IMAGE_QUOTA = 111;
        public const int IDS_ACCOUNT_NOT_EXIST    = 112;
        public const int IDS_TOAST_SUCCESS        = 113;
        public const int IDS_TOAST_CANCEL         = 114;
        public const int IDS_CONNECTION_ERROR     = 115;
        /// <summary>
        /// These IDs equal the HTTP status numbers in their names.
        /// </summary>
        public const int IDS_HTTP_ERROR_401       = 401;
        public const int IDS_HTTP_ERROR_403       = 403;
        public const int IDS_HTTP_ERROR_413       = 413;
        public const int IDS_HTTP_ERROR_500       = 500;
        public const int IDS_HTTP_ERROR_503       = 503;
        public const int IDS_HTTP_ERROR_504       = 504;
    }
}
