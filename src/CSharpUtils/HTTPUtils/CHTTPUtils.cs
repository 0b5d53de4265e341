using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using System;
using System.Collections.Generic;
using System.Net;

namespace CSharpUtils.HTTPUtils
{
    class CHTTPUtils
    {
        /* sends HTTP GET request with data added as query string.
         * Note: cannot be used for backend requests since it doesn't support authentication tokens.
         * http_status_code (ref parameter) - In case of exception, it contains the StatusCode of the HttpResponse
         */
        public static string HttpGetReq( Uri webApiUrl, Dictionary<string, string> data, ref int http_status_code, ILogger logger_handle = null)
        {
            string retmsg = "";
            string complete_req_url = "";
            try
            {
                //Create an HTTP Web Request
                var webRequest = new WebClient();
                // The SecurityProtocol assignment below is process-wide. It also applies to
                // every later connection in the process.
                webRequest.Headers[HttpRequestHeader.ContentType] = "application/json";

                //Use TLS 1.2 standards
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                string req_data = "";
                if( data != null)
                {
                    foreach( var kvp in data)
                    {
                        if( req_data.Length > 0)
                            req_data += '&';
                        // Keys and values are URL-encoded. For example, {a:1, b:"x y"} gives
                        // "url?a=1&b=x%20y", and null or empty data leaves a bare trailing "?".
                        req_data += (Uri.EscapeDataString(kvp.Key) + '=' + Uri.EscapeDataString(kvp.Value));

                    }
                }
                complete_req_url = webApiUrl + "?" + req_data;
                retmsg = webRequest.DownloadString( complete_req_url);
                // 200 is assumed on any successful download. Exceptions other than WebException
                // are not caught and leave http_status_code unchanged.
                http_status_code = 200;
            }
            catch( WebException e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred :{0}", e.Message), "HttpGetReq");
                // The status code is parsed from the message text, not read from the response.
                http_status_code = GetStatusCodeFromWebExceptionMSg( e.Message);
                CErrorHandler handler = CErrorHandler.GetErrorCodeHandlerInstance();
                handler.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.HTTP_ERROR, e.GetType().ToString(), e.Message, http_status_code);
            }
            if( logger_handle != null)
                logger_handle.Info(string.Format("Req_url:{0} - response:{1}", complete_req_url, retmsg), "HttpGetReq");

            return retmsg;
        }
        //sends HTTP_POST fn_id (or) url
        public static string HttpPostReq( Uri webApiUrl, string json_data, ref int http_status_code, ILogger logger_handle = null)
        {
            string retmsg = "";
            try
            {
                //Create an HTTP Web Request
                var webRequest = new WebClient();
                webRequest.Headers[HttpRequestHeader.ContentType] = "application/json";

                //Use TLS 1.2 standards
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                string req_data = json_data;
                retmsg = webRequest.UploadString( webApiUrl, req_data);
                http_status_code = 200;

            }
            catch ( WebException e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred :{0}", e.Message), "HttpPostReq");

                http_status_code = GetStatusCodeFromWebExceptionMSg( e.Message);
                CErrorHandler handler = CErrorHandler.GetErrorCodeHandlerInstance();
                handler.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.HTTP_ERROR, e.GetType().ToString(), e.Message, http_status_code);
            }
            if( logger_handle != null)
                logger_handle.Info(string.Format("Req_url:{0} - http_status:{1} - response:{2}", webApiUrl + " data_to_post:" + json_data, http_status_code, retmsg), "HttpPostReq");
            return retmsg;
        }

        //Method to get HTTP Status code from WebException Message
        public static int GetStatusCodeFromWebExceptionMSg( string exception_msg, ILogger logger_handle = null)
        {
            // Returned for an empty message or when parsing fails.
            int status_code = 400;
            try
            {
                if( exception_msg.Length > 0)
                {
                    var open_paren_index = exception_msg.IndexOf('(');
                    var close_paren_index = exception_msg.IndexOf(')');
                    // Takes the text between the first '(' and the first ')'. "The remote server
                    // returned an error: (404) Not Found." gives 404. With no parentheses both
                    // indexes are -1, Substring throws, and 400 is kept.
                    status_code = System.Convert.ToInt32( exception_msg.Substring( open_paren_index + 1, close_paren_index - open_paren_index - 1));
                }
            }
            catch ( Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "GetStatusCodeFromWebExceptionMSg");
                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return status_code;
        }
    }
}
