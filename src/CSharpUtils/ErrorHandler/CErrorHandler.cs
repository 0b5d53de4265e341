/*
 * Holds one process-wide error record of type, class string, message and code, reached only
 * through the instance from GetErrorCodeHandlerInstance. It starts as SUCCESS with code 0 and
 * empty strings. setErrorCodeAndMsg replaces all four fields at once with the code defaulting to
 * -1, while each single setter changes one field. Every write overwrites the last, so only the
 * latest error survives.
 */
namespace CSharpUtils.ErrorHandler {
    public sealed class CErrorHandler {
        public enum ERRORCODE_TYPE {
            WIN_ERROR,
            HTTP_ERROR,
            CUSTOM_ERROR,
            SUCCESS
        }

        private int error_code;
        private string error_msg;
        private ERRORCODE_TYPE error_type;
        private string error_class_str;
        
        private static CErrorHandler errorCodeHandler_Instance = null;
        private static readonly object padlock = new object();
        
        private CErrorHandler() {
            error_type = ERRORCODE_TYPE.SUCCESS;
            error_code = 0;
            error_msg = "";
            error_class_str = "";
        }

        public int GetErrorCode() {
            return error_code;
        }

        public void SetErrorCode(int errorcode) {
            error_code = errorcode;
        }

        public string GetErrorMsg() {
            return error_msg;
        }

        public void SetErrorMsg(string msg) {
            error_msg = msg;
        }

        public string GetErrorClass() {
            return error_class_str;
        }

        public void SetErrorClass(string e_class) {
            error_class_str = e_class;
        }

        public ERRORCODE_TYPE GetErrorType() {
            return error_type;
        }

        public void SetErrorType(ERRORCODE_TYPE e_type) {
            error_type = e_type;
        }

        public void setErrorCodeAndMsg(ERRORCODE_TYPE errortype, string error_class_str_val, string errormsg,
            int errorcode = -1) {
            error_type = errortype;
            error_class_str = error_class_str_val;
            error_msg = errormsg;
            error_code = errorcode;
        }

        /// <summary>
        /// The lock lets only one instance be created across threads. The getters and setters
        /// themselves take no lock.
        /// </summary>
        public static CErrorHandler GetErrorCodeHandlerInstance() {
            lock (padlock) {
                if (errorCodeHandler_Instance == null) {
                    errorCodeHandler_Instance = new CErrorHandler();
                }

                return errorCodeHandler_Instance;
            }
        }

    }
}
