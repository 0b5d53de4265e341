/*
 * Checks a web server for a newer build and fetches it, in two calls made in order.
 * FetchCheckUpdateDetailsForCustomerPlugin sends an HTTPS GET to the check_update endpoint and
 * turns the JSON answer into a CheckUpdateRootObject. ParseAndDownloadComponentFromCheckUpdateRes
 * takes that object, downloads from its primary or fallback URL into a folder, and unpacks the
 * file when the target name ends in .zip. Callers see only a bool, and the reason for a failure
 * goes to the optional logger and to the process-wide CErrorHandler instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using CSharpUtils.ApiList;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.HTTPUtils;
using CSharpUtils.JsonResponses;
using Newtonsoft.Json;

namespace CSharpUtils.WebUtils
{
    /// <summary>
    /// The update check and the component download. Every exception is caught, logged and recorded
    /// in CErrorHandler, and the method returns false.
    /// </summary>
    public static class CWebUtils
    {
        /* asks the server whether an update exists, e.g.
         * https://<webserver_name>/api/v1/customer_plugin/check_update?version=1.0.0.0&source=customer_plugin&os=windows
         * true only with status 200 and a body holding a representation.
         */
        public static bool FetchCheckUpdateDetailsForCustomerPlugin( string webserver_name, Dictionary<string, string> args, out CheckUpdateRootObject update_obj, ILogger logger_handle = null)
        {
            bool is_success = false;
            update_obj = null;
            try
            {
                // An empty host returns false at once, before any request, and records nothing in
                // CErrorHandler.
                if( string.IsNullOrEmpty( webserver_name))
                {
                    if( logger_handle != null)
                        logger_handle.Fatal("webserver_name is empty", "FetchCheckUpdateDetailsForCustomerPlugin");
                    return false;
                }
                int http_status_code = 0;
                string response = CHTTPUtils.HttpGetReq( new Uri( "https://" + webserver_name + ApiEndpoints.CHECK_UPDATE_V1_API), args, ref http_status_code, logger_handle);
                // Any other status leaves update_obj null and is_success false without parsing the
                // body.
                if( http_status_code == 200)
                {
                    // A body that is not JSON makes the deserializer throw, which ends in the
                    // catch below. JSON without a representation object still deserializes but
                    // fails the check on the next line.
                    update_obj = JsonConvert.DeserializeObject<CheckUpdateRootObject>( response);
                    // Success means a usable answer, not that an update exists, because
                    // representation.update may still be false.
                    is_success = ( update_obj != null && update_obj.representation != null);
                }
                if( logger_handle != null)
                    logger_handle.Info(string.Format("http_status:{0} res:{1}", http_status_code, is_success), "FetchCheckUpdateDetailsForCustomerPlugin");
            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "FetchCheckUpdateDetailsForCustomerPlugin");

                // Every exception here, parse errors included, is recorded as WIN_ERROR with the
                // exception's type name and message.
                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_success;
        }

        /* downloads representation.download_url (or, when that fails, fallback_url) to path\file_name_to_write.
         * A .zip is extracted into path, replacing files of the same name, and then removed.
         */
        public static bool ParseAndDownloadComponentFromCheckUpdateRes( CheckUpdateRootObject update_obj, string file_name_to_write, string path, ILogger logger_handle = null)
        {
            bool is_success = false;
            try
            {
                string file_path = Path.Combine( path, file_name_to_write);
                bool is_downloaded = false;
                // A null update_obj or representation throws a NullReferenceException here, which
                // the outer catch turns into false. The fallback URL is tried only when the
                // primary download throws, and a success breaks out of the loop.
                foreach( string url in new string[] { update_obj.representation.download_url, update_obj.representation.fallback_url })
                {
                    try
                    {
                        using( WebClient web_client = new WebClient())
                        {
                            web_client.DownloadFile( url, file_path);
                        }
                        is_downloaded = true;
                        break;
                    }
                    catch (Exception e)
                    {
                        // A failed URL is logged and recorded as HTTP_ERROR, and the loop moves on
                        // to the next URL instead of ending the method.
                        if( logger_handle != null)
                            logger_handle.Fatal(string.Format("Download failed url:{0} msg:{1}", url, e.Message), "ParseAndDownloadComponentFromCheckUpdateRes");

                        CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                        handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.HTTP_ERROR, e.GetType().ToString(), e.Message);
                    }
                }

                // The extension of file_name_to_write decides this, not the URL, and case is
                // ignored. For example, "CustomerpluginApplication.zip" is unpacked, while
                // "Connect.exe" takes the else branch and is kept as downloaded.
                if( is_downloaded && Path.GetExtension( file_path).Equals( ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using( ZipArchive archive = ZipFile.OpenRead( file_path))
                    {
                        foreach( ZipArchiveEntry entry in archive.Entries)
                        {
                            // Entry paths keep their folders under path, e.g. entry "bin/app.dll"
                            // lands in path\bin\app.dll, whose folder is created first.
                            string entry_path = Path.Combine( path, entry.FullName);
                            Directory.CreateDirectory( Path.GetDirectoryName( entry_path));
                            // Folder entries have an empty Name and only get their directory
                            // created above. File entries overwrite any existing file of the same
                            // name.
                            if( entry.Name.Length > 0)
                                entry.ExtractToFile( entry_path, true);
                        }
                    }
                    // The archive is deleted only after the using block has closed it, since an
                    // open handle would block the delete.
                    File.Delete( file_path);
                    is_success = true;
                }
                else
                {
                    // Without a zip, the result needs both a successful download and the file on
                    // disk, so it is false when both URLs failed.
                    is_success = ( is_downloaded && File.Exists( file_path));
                }
                if( logger_handle != null)
                    logger_handle.Info(string.Format("file_path:{0} res:{1}", file_path, is_success), "ParseAndDownloadComponentFromCheckUpdateRes");
            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "ParseAndDownloadComponentFromCheckUpdateRes");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_success;
        }
    }
}
