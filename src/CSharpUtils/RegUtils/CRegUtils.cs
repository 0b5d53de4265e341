/*
 * Thin wrappers over the Windows registry, built on Microsoft.Win32, that check for, read, write
 * and delete keys and values under one of four root hives chosen by an HKMODE value. Every public
 * method turns the mode into a root key with GetRegistryKeyBasedOnHKMode and opens reg_path
 * relative to that root. Each method then does a single operation and reports the outcome as a
 * bool or a string. No method lets an exception escape: a failure is written to the optional
 * logger at Fatal level and recorded as WIN_ERROR in the CErrorHandler instance, and the method
 * then returns its default. The methods keep no state of their own.
 */
using System;
using Microsoft.Win32;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;

namespace CSharpUtils.RegUtils
{
    /// <summary>
    /// Callers can't tell "not found" from "failed" by the return value alone. Only the
    /// CErrorHandler record, set in each catch block, shows that an exception happened.
    /// </summary>
    public static class CRegUtils
    {
        /* Check whether given path exists or not
        * 
        * In HKCU - Its possible to pass path to read specific
        *         user's registry path by passing full path
        *         in reg_path like 
        *  
        *         sid path (HKU\<user-sid>\Software\EvdezaMaster)
        *         
        * Example 
        * -------- 
        * CRegUtils.RegCheckPathExists( HKMODE.HKCU, @"Software\Microsoft");

        * CRegUtils.RegCheckPathExists( HKMODE.HKU, @"<user-sid>\Software\EvdezaMaster");
        */
        public static bool RegCheckPathExists( HKMODE hk_mode, in string reg_path, ILogger logger_handle = null)
        {
            // Stays false both when the path is missing and when the open throws, for example on a
            // malformed path or denied access.
            bool is_path_exist = false;
            try
            {
                // OpenSubKey returns null for a missing path rather than throwing. Only the opened
                // subkey is disposed by the using block; the root from Registry.* is a shared
                // static key and stays open.
                using ( RegistryKey key = GetRegistryKeyBasedOnHKMode( hk_mode).OpenSubKey( reg_path))
                {
                    if( key != null)
                        is_path_exist = true;
                }
                // The hive is logged by its enum member name, so a found HKCU path logs as "res:
                // True reg_path: HKCU\Software\Microsoft".
                if( logger_handle != null)
                    logger_handle.Info(string.Format("res: {0} reg_path: {1}\\{2}", is_path_exist, hk_mode.ToString(), reg_path), "RegCheckPathExists");
            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "RegCheckPathExists");

                // Records the exception's type name and message so that later code can look up the
                // last error; the status argument used by the HTTP helpers is omitted here.
                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_path_exist;
        }


        /* Check whether given Key exists or not in the given path
         * 
         * In HKCU - Its possible to pass path to read specific
         *         user's registry path by passing full path
         *         in reg_path like 
         *  
         *         sid path (HKU\<user-sid>\Software\EvdezaMaster)
         *         
         * Example 
         * -------- 
         * CRegUtils.RegCheckKeyExists( HKMODE.HKCU, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
         * CRegUtils.RegCheckKeyExists( HKMODE.HKU, @"<user-sid>\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");

         */
        public static bool RegCheckKeyExists( HKMODE hk_mode, in string reg_path, in string key_name, ILogger logger_handle = null)
        {
            bool is_key_exist = false;
            try
            {
                using ( RegistryKey key = GetRegistryKeyBasedOnHKMode( hk_mode).OpenSubKey( reg_path))
                {
                    if( key != null)
                    {
                        // GetValue returns null only when no value of that name exists, so a value
                        // holding an empty string still counts as present. An empty key_name
                        // checks the key's default value.
                        is_key_exist = (( key.GetValue( key_name) != null) ? true : false);
                    }
                }
                if( logger_handle != null)
                    logger_handle.Info(string.Format("reg_path: {0}\\{1}\\{2} res: {3}", hk_mode.ToString(), reg_path, key_name, is_key_exist), "RegCheckKeyExists");

            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "RegCheckKeyExists");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_key_exist;
        }

        /* read a subkey from registry based on the registry mode
         * read_key ( HKMODE.HKLM, @"\Software\Microsoft\Windows NT\CurrentVersion", "kin_of_products", logger_handle);
         * read_key ( HKMODE.HKCU, @"\Software\Microsoft\Windows NT\CurrentVersion", "ProductName", logger_handle);
         * read_key ( HKMODE.HKU, @"<user-sid>\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", logger_handle);
         */
        public static string RegReadKey( HKMODE hk_mode, in string reg_path, in string key_name, ILogger logger_handle = null)
        {
            string key_val = "";
            try
            {
                using ( RegistryKey key = GetRegistryKeyBasedOnHKMode( hk_mode).OpenSubKey( reg_path))
                {
                    if( key != null)
                    {
                        object val = key.GetValue( key_name);
                        // Non-string data is turned into text by ToString, so a DWORD holding 1
                        // reads back as "1".
                        key_val = ( val != null) ? val.ToString() : "";
                    }
                }
                if( logger_handle != null)
                    logger_handle.Info(string.Format("reg_path: {0}\\{1}\\{2} val: {3}", hk_mode.ToString(), reg_path, key_name, key_val), "RegReadKey");

            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "RegReadKey");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            // The result is "" for a missing path, a missing value, a stored empty string or an
            // exception. Only the error handler tells the last case apart.
            return key_val;
        }

        /* Overloaded 64 bit Method - If the OS is 64 bit then setting OpenBaseKey
         * with RegistryView.Registry64 enables reading or writing into 64 bit area
         */
        public static string RegReadKey( HKMODE hk_mode, in string reg_path, in string key_name, 
            bool is_OS_64,  ILogger logger_handle = null)
        {
            string key_val = "";
            try
            {
                // Both the hive and the ready-made root key are fetched: the root key serves the
                // default path and the hive serves the 64-bit path. The two helpers must map
                // HKMODE the same way for the overload to agree with the other methods.
                RegistryHive reg_hive = GetRegistryHiveBasedOnHKMode( hk_mode);
                RegistryKey key_to_open = GetRegistryKeyBasedOnHKMode( hk_mode);

                // Without this, the root opens in the process's own registry view, so a 32-bit
                // process on 64-bit Windows may be redirected away from the 64-bit keys.
                if( is_OS_64)
                    key_to_open = RegistryKey.OpenBaseKey( reg_hive, RegistryView.Registry64);

                if( key_to_open != null)
                {
                    using ( RegistryKey key = key_to_open.OpenSubKey( reg_path))
                    {
                        if( key != null)
                        {
                            object val = key.GetValue( key_name);
                            key_val = ( val != null) ? val.ToString() : "";
                        }
                    }
                }
                // Unlike the first overload, a successful read is logged at Debug level rather
                // than Info.
                if( logger_handle != null)
                    logger_handle.Debug(string.Format("reg_path: {0}\\{1}\\{2} val: {3}", hk_mode.ToString(), reg_path, key_name, key_val), "RegReadKey");
            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "RegReadKey");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return key_val;
        }

        /* deletes given key in given path
         * RegDelKey ( HKMODE.HKLM, @"Software\Microsoft\Windows NT\CurrentVersion", "kin_of_products", logger_handle);
         * RegDelKey ( HKMODE.HKCU, @"Software\Microsoft\Windows NT\CurrentVersion", "ProductName", logger_handle);
         * RegDelKey ( HKMODE.HKU, @"<user-sid>\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", logger_handle);
         */
        public static bool RegDelKey( HKMODE hk_mode, in string reg_path, in string key_name, ILogger logger_handle = null)
        {
            bool is_success = false;
            try
            {
                // The subkey is opened writable because DeleteValue needs write access; a key
                // without write rights makes the open throw, so the method returns false with the
                // error recorded.
                using ( RegistryKey key = GetRegistryKeyBasedOnHKMode( hk_mode).OpenSubKey( reg_path, true))
                {
                    if( key != null)
                    {
                        // This overload of DeleteValue throws when the value does not exist. A
                        // missing value therefore ends in the catch block with an error recorded,
                        // while a missing path just returns false.
                        key.DeleteValue( key_name);
                        is_success = true;
                    }
                }
                if( logger_handle != null)
                    logger_handle.Info(string.Format(" {0}\\{1}\\{2} res: {3}", hk_mode.ToString(), reg_path, key_name, is_success), "RegDelKey");
            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "RegDelKey");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_success;
        }

        /* deletes entire sub key tree
         * 
         * RegDelSubKeyTree ( HKMODE.HKLM, @"Software\Microsoft\Windows NT\CurrentVersion", logger_handle);
         * RegDelSubKeyTree ( HKMODE.HKCU, @"Software\Microsoft\Windows NT\CurrentVersion", logger_handle);
         * RegDelSubKeyTree ( HKMODE.HKU, @"<user-sid>\SOFTWARE\Microsoft\Windows NT\CurrentVersion", logger_handle);
         */
        public static bool RegDelSubKeyTree( HKMODE hk_mode, in string reg_path, ILogger logger_handle = null)
        {
            bool is_success = false;
            try
            {
                RegistryKey reg_key_by_mode = GetRegistryKeyBasedOnHKMode( hk_mode);
                // The writable open serves only as an existence check and an access check; the
                // handle itself is never used for the deletion.
                using ( RegistryKey key = reg_key_by_mode.OpenSubKey( reg_path, true))
                {
                    if( key != null)
                    {
                        // The tree is deleted through the root using the full reg_path, so the key
                        // itself and everything under it are removed, not just its children.
                        reg_key_by_mode.DeleteSubKeyTree( reg_path);
                        is_success = true;
                    }
                }
                if( logger_handle != null)
                    logger_handle.Info(string.Format(" {0}\\{1} res: {2}", hk_mode.ToString(), reg_path, is_success), "RegDelSubKeyTree");
            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "RegDelSubKeyTree");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_success;
        }

        /* creates a sub folder + subkey under given path *
         * RegCreateFolder( HKMODE.HKCU, @"Software\ABC", "XYZ");
         */
        public static bool RegCreateFolder( HKMODE hk_mode, in string reg_path, in string folder_name, ILogger logger_handle = null)
        {
            bool is_success = false;
            try
            {
                // reg_path must already exist; if it doesn't, nothing is created and the method
                // returns false without recording an error.
                using ( RegistryKey key = GetRegistryKeyBasedOnHKMode( hk_mode).OpenSubKey( reg_path, true))
                {
                    if( key != null)
                    {
                        // CreateSubKey opens the key if it already exists, so a repeated call
                        // still returns true. A folder_name containing backslashes creates every
                        // missing level, so "A\B" under Software\ABC makes both A and A\B.
                        key.CreateSubKey( folder_name);
                        is_success = true;
                    }
                }
                if( logger_handle != null)
                    logger_handle.Debug(string.Format("{0}\\{1}\\{2} res: {3}", hk_mode.ToString(), reg_path.ToString(),
                    folder_name, is_success), "RegCreateFolder");

            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "RegCreateFolder");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return is_success;
        }

        /* creates (or) modifies Dword key in given path and given name.
         * 
         * RegCreateDwordKey( HKMODE.HKCU, @"Software\ABC", "TEST_KEY", 1);
         */
        public static bool RegCreateDwordKey( HKMODE hk_mode, in string reg_path, in string key_name, in int key_value, ILogger logger_handle = null)
        {
            bool is_success = false;
            try
            {
                using ( RegistryKey key = GetRegistryKeyBasedOnHKMode( hk_mode).OpenSubKey( reg_path, true))
                {
                    if( key != null)
                    {
                        // Any existing value of this name is overwritten whatever its kind. A
                        // negative int is stored as its 32-bit pattern, so -1 becomes 0xFFFFFFFF.
                        key.SetValue(key_name, key_value, RegistryValueKind.DWord);
                        is_success = true;
                    }
                }
                if( logger_handle != null)
                    logger_handle.Debug(string.Format("{0}\\{1}\\{2} val: {3} res: {4}", hk_mode.ToString(), reg_path.ToString(),
                    key_name, key_value, is_success), "RegCreateDwordKey");

            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "RegCreateDwordKey");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_success;
        }

        /// <summary>
        /// Writes a string value under an existing reg_path, creating it or overwriting it; it
        /// returns false if the path is missing or the write throws.
        /// </summary>
        public static bool RegCreateKey( HKMODE hk_mode, in string reg_path, in string key_name, in string key_value, ILogger logger_handle = null)
        {
            bool is_success = false;
            try
            {
                using ( RegistryKey key = GetRegistryKeyBasedOnHKMode( hk_mode).OpenSubKey( reg_path, true))
                {
                    if( key != null)
                    {
                        // With no kind given, a string argument is stored as REG_SZ, replacing any
                        // earlier value of that name even if it had another type.
                        key.SetValue(key_name, key_value);
                        is_success = true;
                    }
                }
                if( logger_handle != null)
                    logger_handle.Debug(string.Format("{0}\\{1}\\{2} val: {3} res:{4}", hk_mode.ToString(), reg_path.ToString(),
                    key_name, key_value, is_success), "RegCreateKey");
            }
            catch (Exception e)
            {
                if( logger_handle != null)
                    logger_handle.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", e.Message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "NULL"), "RegCreateKey");

                CErrorHandler handler_ = CErrorHandler.GetErrorCodeHandlerInstance();
                handler_.setErrorCodeAndMsg( CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }

            return is_success;
        }

        /// <summary>
        /// returns RegistryKey based on input mode 
        /// </summary>
        /// <param name="hk_mode">hk_key mode</param>
        /// <returns>RegistryKey</returns>
        private static RegistryKey GetRegistryKeyBasedOnHKMode( HKMODE hk_mode)
        {
            // Any HKMODE value that none of the four cases matches falls back to
            // HKEY_CURRENT_USER, so an unexpected mode quietly works on the current user's hive.
            switch ( hk_mode)
            {
                case HKMODE.HKU:
                    return Registry.Users;
                case HKMODE.HKCR:
                    return Registry.ClassesRoot;
                case HKMODE.HKCU:
                    return Registry.CurrentUser;
                case HKMODE.HKLM:
                    return Registry.LocalMachine;
            }
            return Registry.CurrentUser;
        }

        /// <summary>
        /// returns regiser hive based on input hk_mode
        /// </summary>
        /// <param name="hk_mode">HKMODE</param>
        /// <returns>RegistryHive</returns>
        private static RegistryHive GetRegistryHiveBasedOnHKMode( HKMODE hk_mode)
        {
            // Keep these cases in step with GetRegistryKeyBasedOnHKMode, including the CurrentUser
            // fallback, since the 64-bit RegReadKey uses both mappings.
            switch ( hk_mode)
            {
                case HKMODE.HKU:
                    return RegistryHive.Users;
                case HKMODE.HKCR:
                    return RegistryHive.ClassesRoot;
                case HKMODE.HKCU:
                    return RegistryHive.CurrentUser;
                case HKMODE.HKLM:
                    return RegistryHive.LocalMachine;
            }
            return RegistryHive.CurrentUser;
        }
    }
}
